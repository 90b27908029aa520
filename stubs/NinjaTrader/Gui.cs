// Stand-in of NinjaTrader 8's globals (user folder, DirectWrite factory) and its brush serialization.
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static string UserDataDir { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "NinjaTrader 8");

        public static SharpDX.DirectWrite.Factory DirectWriteFactory { get; } = new SharpDX.DirectWrite.Factory();
    }
}

namespace NinjaTrader.Gui
{
    public static class Serialize
    {
        public static string BrushToString(Brush brush)
        {
            return brush?.ToString();
        }

        public static Brush StringToBrush(string value)
        {
            return new Brush(uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    // Empty: IonNewsFeed imports this namespace but uses nothing from it.
    public static class ToolsNamespace
    {
    }
}

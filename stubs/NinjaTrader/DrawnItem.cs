// Part of the Direct2D stand-in: one thing that the render target recorded.
using System.Globalization;

namespace SharpDX.Direct2D1
{
    public class DrawnItem
    {
        public DrawnItem(string kind, RectangleF rect, Color color, float size, string text)
        {
            Kind = kind;
            Rect = rect;
            Color = color;
            Size = size;
            Text = text;
        }

        // text, fill, outline, line or bitmap
        public string Kind { get; }
        // For a line: from its start (Left, Top) to its end (Right, Bottom).
        public RectangleF Rect { get; }
        public Color Color { get; }
        // The font size of a text, the stroke width of a line or outline, the opacity of a bitmap.
        public float Size { get; }
        // The text drawn, or a bitmap's pixel size.
        public string Text { get; }

        public override string ToString()
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0} {1:0.#},{2:0.#} {3:0.#}x{4:0.#} #{5:X2}{6:X2}{7:X2}{8:X2} {9:0.#}",
                Kind, Rect.X, Rect.Y, Rect.Width, Rect.Height, Color.R, Color.G, Color.B, Color.A, Size);
            return Text == null ? line : line + " \"" + Text.Replace("\n", "\\n") + "\"";
        }
    }
}

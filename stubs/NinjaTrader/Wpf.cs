// Stand-in of the WPF types that IonNewsFeed names (brushes, the header image, mouse clicks, the dispatcher); nothing is drawn through them.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}

namespace System.Windows.Media
{
    public class Brush
    {
        private readonly uint argb;

        public Brush(uint argb)
        {
            this.argb = argb;
        }

        public override string ToString()
        {
            return "#" + argb.ToString("X8");
        }
    }

    public static class Brushes
    {
        public static Brush Lime { get; } = new Brush(0xFF00FF00);
        public static Brush Red { get; } = new Brush(0xFFFF0000);
        public static Brush Gray { get; } = new Brush(0xFF808080);
        public static Brush Orange { get; } = new Brush(0xFFFFA500);
        public static Brush Yellow { get; } = new Brush(0xFFFFFF00);
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        OnLoad
    }

    public class BitmapImage
    {
        public Uri UriSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            File.ReadAllBytes(UriSource.LocalPath);
        }

        // Nothing here changes after loading, so there is nothing to lock.
        public void Freeze()
        {
        }
    }
}

namespace System.Windows.Input
{
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class MouseButtonEventArgs : EventArgs
    {
        private readonly Point position;

        public MouseButtonEventArgs(Point position)
        {
            this.position = position;
        }

        public bool Handled { get; set; }

        public Point GetPosition(object relativeTo)
        {
            return position;
        }
    }
}

namespace System.Windows.Threading
{
    // Queues what it is handed for the chart's own thread, which the chart host runs.
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> pending = new BlockingCollection<Action>();

        public void InvokeAsync(Action callback)
        {
            pending.Add(callback);
        }

        // Runs the next queued action, waiting up to the timeout for one; false when none came.
        internal bool RunNext(TimeSpan timeout)
        {
            Action callback;
            if (!pending.TryTake(out callback, timeout))
                return false;
            callback();
            return true;
        }
    }

    // Empty: IonNewsFeed declares this alias but never uses it.
    public class DispatcherTimer
    {
    }
}

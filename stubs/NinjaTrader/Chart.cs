// Stand-in of NinjaTrader 8's chart (NinjaTrader.Gui.Chart): the control, the panel, the price scale and the bars on it; nothing is drawn here.
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using NinjaTrader.Data;

namespace NinjaTrader.Gui.Chart
{
    public class ChartBars
    {
        public ChartBars(Bars bars)
        {
            Bars = bars;
        }

        public Bars Bars { get; }
        public int Count { get { return Bars.Count; } }
    }

    public class ChartControl
    {
        public ChartControl(int width)
        {
            ActualWidth = width;
        }

        public Dispatcher Dispatcher { get; } = new Dispatcher();
        public double ActualWidth { get; }

        // The bars fill the left four fifths of the chart, leaving room on the right for what lies ahead.
        public float GetXByBarIndex(ChartBars chartBars, int barIndex)
        {
            var barDistance = (float)ActualWidth * 0.8f / chartBars.Count;
            return barDistance * (barIndex + 0.5f);
        }
    }

    public class ChartPanel
    {
        public ChartPanel(int width, int height)
        {
            W = width;
            H = height;
        }

        public event MouseButtonEventHandler MouseLeftButtonDown;

        public int W { get; }
        public int H { get; }
        public double ActualHeight { get { return H; } }

        internal bool RaiseMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            MouseLeftButtonDown?.Invoke(this, e);
            return e.Handled;
        }
    }

    public class ChartScale
    {
        private readonly double min;
        private readonly double max;
        private readonly int height;

        public ChartScale(ChartBars chartBars, int height)
        {
            var indexes = Enumerable.Range(0, chartBars.Count).ToList();
            min = indexes.Min(i => chartBars.Bars.GetLow(i));
            max = indexes.Max(i => chartBars.Bars.GetHigh(i));
            this.height = height;
        }

        // The bars' price range spans the middle four fifths of the panel, high prices at the top.
        public float GetYByValue(double value)
        {
            var range = max > min ? max - min : 1;
            return (float)(height * 0.1 + (max - value) / range * height * 0.8);
        }
    }
}

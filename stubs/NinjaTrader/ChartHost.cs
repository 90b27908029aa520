// Stand-in of NinjaTrader 8's part of running an indicator on a chart: its states, bar updates, renders and clicks.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;

namespace NinjaTrader.Gui.Chart
{
    public class ChartHost
    {
        private volatile bool refreshRequested;
        private readonly Indicator indicator;
        private readonly ChartScale chartScale;

        // Puts the indicator, made with its defaults and given the caller's values, on a chart of these bars, and takes it to realtime.
        public ChartHost(Indicator indicator, Bars bars, int width, int height)
        {
            this.indicator = indicator;
            indicator.Host = this;
            indicator.Bars = bars;
            indicator.ChartBars = new ChartBars(bars);
            indicator.ChartControl = new ChartControl(width);
            indicator.ChartPanel = new ChartPanel(width, height);
            chartScale = new ChartScale(indicator.ChartBars, height);

            indicator.SetState(State.Configure);
            indicator.SetState(State.DataLoaded);
            indicator.SetState(State.Historical);
            // Each series runs through all its bars before the next starts. NinjaTrader instead
            // steps multiple series together in time order.
            for (var series = 0; series <= indicator.AddedSeries; series++)
            {
                indicator.BarsInProgress = series;
                for (var bar = 0; bar < bars.Count; bar++)
                    indicator.OnBarUpdate();
            }
            indicator.SetState(State.Realtime);
            RunPending();
        }

        public RenderTarget RenderTarget { get; private set; }

        public void Tick()
        {
            for (var series = 0; series <= indicator.AddedSeries; series++)
            {
                indicator.BarsInProgress = series;
                indicator.OnBarUpdate();
            }
        }

        public List<DrawnItem> Render()
        {
            RunPending();
            refreshRequested = false;
            if (RenderTarget == null)
            {
                RenderTarget = new RenderTarget();
                indicator.RenderTarget = RenderTarget;
                indicator.OnRenderTargetChanged();
            }
            RenderTarget.Drawn.Clear();
            indicator.OnRender(indicator.ChartControl, chartScale);
            return new List<DrawnItem>(RenderTarget.Drawn);
        }

        // A left click at a point of the chart panel as last drawn; true when the indicator handled it.
        public bool Click(double x, double y)
        {
            RunPending();
            if (refreshRequested)
                Render();
            return indicator.ChartPanel.RaiseMouseLeftButtonDown(new MouseButtonEventArgs(new Point(x, y)));
        }

        // Runs what the indicator hands the chart's thread until it asks for a refresh, or the timeout passes.
        public bool WaitForRefresh(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!refreshRequested)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                indicator.ChartControl.Dispatcher.RunNext(left);
            }
            refreshRequested = false;
            return true;
        }

        public void Remove()
        {
            indicator.SetState(State.Terminated);
            RunPending();
        }

        internal void RequestRefresh()
        {
            refreshRequested = true;
        }

        private void RunPending()
        {
            while (indicator.ChartControl.Dispatcher.RunNext(TimeSpan.Zero))
            {
            }
        }
    }
}

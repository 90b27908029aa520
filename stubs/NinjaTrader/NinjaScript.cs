// Stand-in of NinjaTrader 8's NinjaScript base: the states, the property attribute and the Indicator base class that IonNewsFeed uses.
using System;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Configure,
        DataLoaded,
        Historical,
        Realtime,
        Terminated
    }

    public enum Calculate
    {
        OnPriceChange
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute
    {
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public abstract class Indicator
    {
        internal int AddedSeries;
        internal ChartHost Host;

        protected Indicator()
        {
            SetState(State.SetDefaults);
        }

        public State State { get; private set; }
        public int BarsInProgress { get; internal set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }

        public ChartControl ChartControl { get; internal set; }
        public ChartPanel ChartPanel { get; internal set; }
        public ChartBars ChartBars { get; internal set; }
        public Bars Bars { get; internal set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; internal set; }

        internal void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected internal virtual void OnStateChange()
        {
        }

        protected internal virtual void OnBarUpdate()
        {
        }

        public virtual void OnRenderTargetChanged()
        {
        }

        protected internal virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
        }

        public void AddDataSeries(BarsPeriodType periodType, int value)
        {
            // Only counts calls; NinjaTrader loads another bars series here, whose updates reach
            // OnBarUpdate with BarsInProgress set to its index.
            AddedSeries++;
        }

        public void ForceRefresh()
        {
            Host?.RequestRefresh();
        }

        public void Print(object value)
        {
            // Writes to the console; NinjaTrader sends Print output to its NinjaScript Output
            // window.
            Console.WriteLine(value);
        }
    }
}

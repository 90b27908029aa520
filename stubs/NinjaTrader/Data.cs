// Stand-in of NinjaTrader 8's NinjaTrader.Data: bars read from a file in NinjaTrader's minute-bar import format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType
    {
        Minute,
        Second,
        Day
    }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class Bars
    {
        private readonly List<DateTime> times = new List<DateTime>();
        private readonly List<double> highs = new List<double>();
        private readonly List<double> lows = new List<double>();

        /// <summary>
        /// Always one minute here, whatever the file holds; in NinjaTrader this gives the period
        /// the bars were loaded with.
        /// </summary>
        public BarsPeriod BarsPeriod { get; } = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 };
        public int Count { get { return times.Count; } }

        // One bar a line: yyyyMMdd HHmmss;open;high;low;close;volume
        public static Bars Read(string path)
        {
            var bars = new Bars();
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var fields = line.Split(';');
                bars.times.Add(DateTime.ParseExact(fields[0], "yyyyMMdd HHmmss", CultureInfo.InvariantCulture));
                bars.highs.Add(double.Parse(fields[2], CultureInfo.InvariantCulture));
                bars.lows.Add(double.Parse(fields[3], CultureInfo.InvariantCulture));
            }
            return bars;
        }

        public DateTime GetTime(int index)
        {
            return times[index];
        }

        public double GetHigh(int index)
        {
            return highs[index];
        }

        public double GetLow(int index)
        {
            return lows[index];
        }
    }
}

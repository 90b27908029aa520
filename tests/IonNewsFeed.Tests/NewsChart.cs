using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using NewsServer;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX;
using SharpDX.Direct2D1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IonNewsFeedTests
{
    // IonNewsFeed on a 1000x600 stand-in chart of ten 1-minute bars from 10:00 (bar i: low 99+i, high 101+i),
    // fed by the news API replacement on a free loopback port, with its own UserDataDir.
    internal sealed class NewsChart : IDisposable
    {
        /// <summary>
        /// Prefix for every timestamp. Tests append a time such as "10:03:00".
        /// </summary>
        public const string Day = "2026-12-10T";
        /// <summary>
        /// Written by the server's request thread as well as the tests, hence the synchronized
        /// writer set up below.
        /// </summary>
        public static readonly StringWriter Output = new StringWriter();
        private static readonly string LinksFile;
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        // An xdg-open on the PATH that writes down each link it is asked to open; and the Output window captured.
        static NewsChart()
        {
            var bin = Directory.CreateTempSubdirectory().FullName;
            var opener = Path.Combine(bin, "xdg-open");
            LinksFile = Path.Combine(bin, "links");
            // The script appends its first argument to LinksFile. File.SetUnixFileMode makes this
            // setup work only on Unix-like systems.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + LinksFile + "'\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Console.SetOut(TextWriter.Synchronized(Output));
        }

        // With events null, the news API address points at a port where nothing listens.
        public NewsChart(string events, Action<IonNewsFeed> configure = null)
        {
            // Clears the links and output left by earlier charts, so LinkOpened and Printed see
            // only this chart's.
            File.Delete(LinksFile);
            Output.GetStringBuilder().Clear();
            var port = FreePort();
            EventsFile = Path.Combine(folder, "events.json");
            if (events != null)
            {
                File.WriteAllText(EventsFile, events);
                // The server's clock is fixed at 10:10 on the test day, so the days_back window
                // does not depend on when the test runs.
                Server = new NewsApiServer(port, EventsFile, DateTime.Parse(Day + "10:10:00"));
            }
            Environment.SetEnvironmentVariable("IONNEWSFEED_API", "http://127.0.0.1:" + port);
            Globals.UserDataDir = Path.Combine(folder, "user");

            var barsFile = Path.Combine(folder, "bars.txt");
            // For bar i the numbers are 100+i, 101+i, 99+i, 100+i and 1000. Bar 3, for example,
            // has high 104 and low 102.
            File.WriteAllLines(barsFile, Enumerable.Range(0, 10).Select(i =>
                "20261210 10" + i.ToString("00") + "00;" + (100 + i) + ";" + (101 + i) + ";" + (99 + i) + ";" + (100 + i) + ";1000"));
            Indicator = new IonNewsFeed();
            // This runs before ChartHost, whose constructor already takes the indicator to
            // realtime and so triggers the first fetch.
            configure?.Invoke(Indicator);
            Host = new ChartHost(Indicator, Bars.Read(barsFile), 1000, 600);
        }

        public string EventsFile { get; }
        public NewsApiServer Server { get; }
        public IonNewsFeed Indicator { get; }
        public ChartHost Host { get; }

        public static float X(int bar)
        {
            // The stub chart spreads 10 bars over four fifths of 1000 px, 80 px each, and this
            // returns a bar's center. For example, X(3) = 280.
            return 80 * (bar + 0.5f);
        }

        public static float Y(double price)
        {
            // Lows start at 99 and highs reach 110, a range of 11. The stub maps that range onto
            // 480 px starting 60 px from the top, so Y(102) ≈ 409.1.
            return (float)(60 + (110 - price) / 11 * 480);
        }

        public static string Events(params string[] events)
        {
            return "{\"events\": [" + string.Join(",", events) + "]}";
        }

        public static string Event(string id, string at, string impact = "high", string sentiment = "bullish", string type = "breaking",
            string url = "https://news.example/a", string headline = null, string scheduled = null, string summary = "Summary")
        {
            // Defaults to a high-impact, bullish, breaking event. scheduled_time is JSON null
            // unless a time is given.
            return "{\"id\": \"" + id + "\", \"timestamp\": \"" + Day + at + "\", \"headline\": \"" + (headline ?? "Headline " + id) +
                "\", \"summary\": \"" + summary + "\", \"sentiment\": \"" + sentiment + "\", \"impact\": \"" + impact +
                "\", \"source\": \"Wire\", \"url\": \"" + url + "\", \"event_type\": \"" + type + "\", \"scheduled_time\": " +
                (scheduled == null ? "null" : "\"" + Day + scheduled + "\"") + "}";
        }

        public static List<RectangleF> Bubbles(List<DrawnItem> screen)
        {
            // Bubble fills, including the scheduled and prep boxes, are the fills drawn at alpha
            // 204.
            return screen.Where(i => i.Kind == "fill" && i.Color.A == 204).Select(i => i.Rect).ToList();
        }

        public static List<string> Texts(List<DrawnItem> screen)
        {
            return screen.Where(i => i.Kind == "text").Select(i => i.Text).ToList();
        }

        // The panel's rows, each as "time: headline [badge]".
        public static List<string> Rows(List<DrawnItem> screen)
        {
            var texts = Texts(screen);
            // A row is a text that starts with a time such as "Dec 10, 10:02: ", and the text
            // right after it is taken as its badge.
            return Enumerable.Range(0, texts.Count).Where(n => Regex.IsMatch(texts[n], @"^\w{3} \d+, \d+:\d\d: "))
                .Select(n => texts[n] + " [" + texts[n + 1] + "]").ToList();
        }

        public static bool Printed(string text)
        {
            // Output is written off the test thread, so this polls it for up to 10 seconds.
            return SpinWait.SpinUntil(() => Output.ToString().Contains(text), 10000);
        }

        public static bool LinkOpened(string link)
        {
            return SpinWait.SpinUntil(() => File.Exists(LinksFile) && File.ReadAllText(LinksFile).Contains(link), 5000);
        }

        public List<DrawnItem> Refreshed()
        {
            // Fails the test unless the indicator requests a refresh within 10 seconds.
            Assert.True(Host.WaitForRefresh(TimeSpan.FromSeconds(10)), "the indicator asked for no refresh");
            return Host.Render();
        }

        public bool Click(RectangleF rect)
        {
            return Host.Click(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        public void Dispose()
        {
            // Remove sets Terminated and runs the dispatcher's pending work. Server is null when
            // the chart was made without events.
            Host.Remove();
            Server?.Dispose();
            Directory.Delete(folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and released for the server
            // to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

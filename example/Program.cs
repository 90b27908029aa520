// The start: does NinjaTrader's part for IonNewsFeed on the stand-in chart and prints each screen it draws.
// dotnet run --project example -- BARS_FILE [Name=Value ...] [--click X,Y ...] [--seconds N]
using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;

var indicator = new IonNewsFeed();
var clicks = new List<string>();
int? seconds = null;
// Starts at 1 because args[0] is the bars file; --click and --seconds each take the following
// argument too, hence the ++i.
for (var i = 1; i < args.Length; i++)
{
    if (args[i] == "--click")
    {
        clicks.Add(args[++i]);
        continue;
    }
    if (args[i] == "--seconds")
    {
        seconds = int.Parse(args[++i]);
        continue;
    }
    // Any other argument is Name=Value, split in at most two parts so that "X=a=b" sets X to
    // "a=b".
    var pair = args[i].Split('=', 2);
    var property = typeof(IonNewsFeed).GetProperty(pair[0]);
    if (property == null)
    {
        Console.WriteLine("IonNewsFeed has no property " + pair[0]);
        return;
    }
    // The invariant culture makes a decimal value take a dot whatever the machine's locale.
    property.SetValue(indicator, Convert.ChangeType(pair[1], property.PropertyType, CultureInfo.InvariantCulture));
}

var chart = new ChartHost(indicator, Bars.Read(args[0]), 1200, 700);
PrintScreen("loaded", chart.Render());
// Without --seconds the loop stops at the first refresh it prints, or after 15 seconds; with
// --seconds N it prints every refresh for N seconds.
var deadline = DateTime.Now.AddSeconds(seconds ?? 15);
while (DateTime.Now < deadline)
{
    chart.Tick();
    if (!chart.WaitForRefresh(TimeSpan.FromSeconds(1)))
        continue;
    PrintScreen("refresh", chart.Render());
    if (seconds == null)
        break;
}

// Clicks replay only after the refresh loop, and each is followed by a fresh render so the printed
// screen shows its effect.
foreach (var click in clicks)
{
    var xy = click.Split(',');
    var handled = chart.Click(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture));
    PrintScreen("click " + click + (handled ? " (handled)" : " (not handled)"), chart.Render());
}
chart.Remove();

static void PrintScreen(string title, List<DrawnItem> items)
{
    Console.WriteLine("=== screen after " + title + ": " + items.Count + " items");
    foreach (var item in items)
        Console.WriteLine(item);
}

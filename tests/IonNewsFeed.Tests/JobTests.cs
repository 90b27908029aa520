using System.IO;
using System.Linq;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX;
using Xunit;
using static IonNewsFeedTests.NewsChart;

namespace IonNewsFeedTests
{
    // One test for each job of ../shared/JOBS.md, in its order.
    public class JobTests
    {
        [Fact]
        public void Loads_with_its_defaults_and_header_image_and_lets_go_when_removed()
        {
            var chart = new NewsChart(Events());
            var indicator = chart.Indicator;
            // Starting settings: poll interval 30, 5 days back, bubble size 20, offset 60, panel
            // at (15, 25). The six colors follow as ARGB hex strings.
            Assert.Equal(new[] { 30, 5, 20, 60, 15, 25 }, new[] { indicator.PollIntervalSeconds, indicator.DaysBack,
                indicator.BubbleSize, indicator.BubbleOffset, indicator.NewsPanelX, indicator.NewsPanelY });
            Assert.True(indicator.ShowHighImpact && indicator.ShowMediumImpact && indicator.ShowLowImpact && indicator.ShowNewsPanel);
            Assert.Equal(new[] { "#FF00FF00", "#FFFF0000", "#FF808080", "#FFFF0000", "#FFFFA500", "#FFFFFF00" }, new[] {
                indicator.BullishColorSerializable, indicator.BearishColorSerializable, indicator.FlatColorSerializable,
                indicator.HighImpactColorSerializable, indicator.MediumImpactColorSerializable, indicator.LowImpactColorSerializable });
            // The serializable color round-trips through its setter, so a saved workspace value
            // comes back unchanged.
            indicator.LowImpactColorSerializable = "#FF102030";
            Assert.Equal("#FF102030", indicator.LowImpactColorSerializable);

            // Loading copies the header image into the images folder under the chart's own
            // UserDataDir.
            Assert.True(File.Exists(Path.Combine(Globals.UserDataDir, "images", "news_header.jpg")));
            // Text holds a bitmap's pixel size, so this finds the header image drawn at 492x26.
            Assert.Contains(chart.Host.Render(), i => i.Kind == "bitmap" && i.Text == "492x26");
            // A click at (450, 40) is handled while the indicator is on the chart.
            Assert.True(chart.Host.Click(450, 40));

            // The chart is disposed directly rather than by using, because the asserts below
            // inspect it after removal. No render-target resource may stay alive, and the same
            // click now goes unhandled.
            chart.Dispose();
            Assert.Equal(0, chart.Host.RenderTarget.LiveResources);
            Assert.False(chart.Host.Click(450, 40));
        }

        [Fact]
        public void Fetches_the_days_asked_for_on_going_realtime_and_adds_new_events_at_the_next_poll()
        {
            // This event has a null summary, event type and status, and it still yields a row with
            // the Bullish badge.
            var sparse = "{\"id\": \"a\", \"timestamp\": \"" + Day + "10:02:00\", \"headline\": \"First\", \"summary\": null, " +
                "\"sentiment\": \"bullish\", \"event_type\": null, \"status\": null}";
            // The same event, moved to seven days before the test day. The server's clock is 10:10
            // on the test day and it serves only the last DaysBack (5) days, so this event never
            // reaches the chart.
            var weekOld = Event("old", "10:01").Replace(Day, "2026-12-03T");
            // With PollIntervalSeconds at 0, the Tick below brings a fresh fetch.
            using (var chart = new NewsChart(Events(sparse, weekOld), i => i.PollIntervalSeconds = 0))
            {
                // The first fetch comes on going realtime, and Refreshed waits for the refresh the
                // indicator then asks for.
                Assert.Equal(new[] { "Dec 10, 10:02: First [Bullish]" }, Rows(chart.Refreshed()));

                // The server reads the events file at each request, so rewriting it changes what
                // the next poll gets.
                File.WriteAllText(chart.EventsFile, Events(sparse, Event("b", "10:05:00", sentiment: "bearish")));
                chart.Host.Tick();
                // The new event is added above the known one, newest first, and the known one is
                // not repeated.
                Assert.Equal(new[] { "Dec 10, 10:05: Headline b [Bearish]", "Dec 10, 10:02: First [Bullish]" }, Rows(chart.Refreshed()));
            }
        }

        [Fact]
        public void Places_a_marker_on_the_bar_of_its_time_below_the_low()
        {
            // 10:03:30 falls in bar 3, so the bubble centers on X(3) = 280. It is bullish, so its
            // top is 60 px below bar 3's low of 102: Y(102) + 60 ≈ 469.1.
            using (var chart = new NewsChart(Events(Event("a", "10:03:30"))))
            {
                var bubble = Bubbles(chart.Refreshed()).Single();
                Assert.Equal(X(3), bubble.X + bubble.Width / 2, 2);
                Assert.Equal(Y(102) + 60, bubble.Top, 2);
            }
        }

        [Fact]
        public void Shows_the_five_newest_breaking_events_in_the_panel_or_says_there_are_none()
        {
            // Six breaking events and one scheduled event. The unrecognised sentiment "odd" is
            // expected to show as Flat.
            var events = Events(Event("1", "10:01:00", sentiment: "flat"), Event("2", "10:02:00"), Event("3", "10:03:00", sentiment: "bearish"),
                Event("4", "10:04:00", sentiment: "odd"), Event("5", "10:05:00"), Event("6", "10:06:00"),
                Event("s", "10:07:00", type: "scheduled", scheduled: "10:07:00"));
            using (var chart = new NewsChart(events))
            {
                // Only the five newest breaking events are listed, newest first. The scheduled
                // event and the oldest event, 1, are left out.
                Assert.Equal(new[] { "Dec 10, 10:06: Headline 6 [Bullish]", "Dec 10, 10:05: Headline 5 [Bullish]", "Dec 10, 10:04: Headline 4 [Flat]",
                    "Dec 10, 10:03: Headline 3 [Bearish]", "Dec 10, 10:02: Headline 2 [Bullish]" }, Rows(chart.Refreshed()));
            }
            // With no server there is nothing to fetch, so this renders at once without waiting
            // for a refresh. It shows only the title, the byline and the empty message.
            using (var chart = new NewsChart(null))
            {
                var texts = Texts(chart.Host.Render());
                Assert.Equal(new[] { "Newsfeed", "by Galvonia", "No recent news events" }, texts);
            }
        }

        [Fact]
        public void Draws_breaking_scheduled_and_prep_bubbles()
        {
            // The breaking event falls on bar 3 and the prep event on bar 7. The scheduled event
            // is placed by its scheduled time 10:05 (bar 5), not by its 10:01 timestamp.
            var events = Events(Event("a", "10:03:00"), Event("f", "10:01:00", type: "scheduled", scheduled: "10:05:00"),
                Event("p", "10:07:00", impact: "prep", type: "prep", scheduled: "10:07:00"));
            using (var chart = new NewsChart(events))
            {
                var screen = chart.Refreshed();
                // The breaking bubble is the 20 px wide fill in this color.
                var breaking = screen.Single(i => i.Kind == "fill" && i.Color == new Color(255, 50, 50, 204) && i.Rect.Width == 20).Rect;
                var connector = screen.Where(i => i.Kind == "line" && i.Rect.Left == X(3) && i.Color == new Color(150, 150, 150, 77)).ToList();
                // The connector runs from bar 3's low, Y(102) ≈ 409.1, down to the bubble's top as
                // more than five short segments, all lying between the two.
                Assert.True(connector.Count > 5 && connector.All(l => l.Rect.Top > Y(102) && l.Rect.Bottom < breaking.Top + 0.01));
                // Three near-white strokes are drawn with their centers inside the bubble.
                Assert.Equal(3, screen.Count(i => i.Kind == "line" && i.Color == new Color(255, 255, 255, 240) && breaking.Contains(i.Rect.Center)));

                var fed = screen.Single(i => i.Text == "FED");
                // The FED box is 36x20 and centered on X(5) = 440, which gives a left edge of 422
                // and a top of 290.
                Assert.Equal(new RectangleF(X(5) - 18, 290, 36, 20), fed.Rect);
                var fedLine = screen.Where(i => i.Kind == "line" && i.Rect.Left == X(5) && i.Color == new Color(180, 180, 180, 100)).ToList();
                // The scheduled line at X(5) runs from the panel's top (0) to below 590 of its 600
                // px height, in more than ten segments.
                Assert.True(fedLine.Count > 10 && fedLine.First().Rect.Top == 0 && fedLine.Last().Rect.Bottom > 590);

                var prep = screen.Single(i => i.Text == "PREP");
                // The PREP box is 72x40 and centered on X(7) = 600, which gives a left edge of 564
                // and a top of 280. Its own colored line segments follow.
                Assert.Equal(new RectangleF(X(7) - 36, 280, 72, 40), prep.Rect);
                Assert.True(screen.Count(i => i.Kind == "line" && i.Rect.Left == X(7) && i.Color == new Color(147, 112, 219, 100)) > 10);
            }
        }

        [Fact]
        public void Opens_the_popup_of_a_breaking_event_and_the_daily_market_prep()
        {
            // The headline is too long for one line, so the popup is expected to wrap it after
            // "any".
            var headline = "Central bank leaves its policy rate unchanged and signals patience on any further cuts this year";
            // The C# "\\n" becomes a JSON \n escape, so the parsed summary holds real line breaks.
            // Bracketed lines become headings, and lines starting with "- " or "• " become a
            // bullet plus their text.
            var prepSummary = "[Levels]\\n- Support 100\\n• Resistance 110\\n[Watch]\\nCPI at 8:30";
            var events = Events(Event("a", "10:09:00", headline: headline, summary: "Rates held."),
                Event("p", "10:01:00", impact: "prep", type: "prep", scheduled: "10:01:00", summary: prepSummary));
            using (var chart = new NewsChart(events))
            {
                var bubbles = Bubbles(chart.Refreshed());
                // The 20 px wide bubble is the breaking event. The 72 px wide box is the prep
                // event; it also has alpha 204, so Bubbles lists it too.
                Assert.True(chart.Click(bubbles.Single(b => b.Width == 20)));
                var screen = chart.Host.Render();
                var popup = screen.Single(i => i.Kind == "fill" && i.Color == new Color(30, 30, 35, 245)).Rect;
                // The popup's top is 30 px below the bubble's top. Bar 9's low is 108, so Y(108) +
                // 60 + 30 ≈ 237.3.
                Assert.Equal(395, popup.Left);
                Assert.Equal(Y(108) + 90, popup.Top, 2);
                // The wrapped headline appears as a single text item in the headline color.
                Assert.Contains(screen, i => i.Text == headline.Replace("any ", "any\n") && i.Color == new Color(0, 255, 100, 255));
                var texts = Texts(screen);
                // A single line gives the source followed by the event's date and time.
                Assert.Equal(new[] { "Wire | Dec 10, 2026 10:09 AM" }, texts.Where(t => t.StartsWith("Wire")));
                Assert.True(texts.Contains("Rates held.") && texts.Contains("Bullish") && texts.Contains("High"));
                // The breaking popup ends with the footer, the brand name and a learn-more line.
                Assert.Equal(new[] { "Powered by: ", "Galvonia", "(click here to learn more)" }, texts.Skip(texts.IndexOf("Powered by: ")));

                // Clicking the prep box while a popup is open replaces that popup with the prep
                // popup.
                Assert.True(chart.Click(bubbles.Single(b => b.Width == 72)));
                texts = Texts(chart.Host.Render());
                // The prep popup lists the title, the time, then each heading with its lines. Each
                // bullet is its own "•" text, and no learn-more line follows the brand.
                Assert.Equal(new[] { "DAILY MARKET PREP", "Dec 10, 2026 10:01 AM", "Levels", "\u2022", "Support 100", "\u2022", "Resistance 110",
                    "Watch", "CPI at 8:30", "Powered by: ", "Galvonia" }, texts.Skip(texts.IndexOf("DAILY MARKET PREP")));
            }

            // An event with no summary, sentiment, impact, source, url or scheduled time.
            var bare = "{\"id\": \"b\", \"timestamp\": \"" + Day + "10:02:00\", \"headline\": \"Bare\", \"event_type\": \"breaking\"}";
            using (var chart = new NewsChart(Events(bare)))
            {
                Assert.True(chart.Click(Bubbles(chart.Refreshed()).Single()));
                var texts = Texts(chart.Host.Render());
                // The missing sentiment and impact show as Unknown.
                Assert.Equal(new[] { "Sentiment: ", "Unknown", "Impact: ", "Unknown" }, texts.Skip(texts.IndexOf("Sentiment: ")).Take(4));
            }
        }

        [Fact]
        public void Clicks_open_and_close_popups_and_open_links()
        {
            // Alpha falls on bar 2 and Beta on bar 6.
            var events = Events(Event("a", "10:02:00", headline: "Alpha"), Event("b", "10:06:00", headline: "Beta"));
            using (var chart = new NewsChart(events))
            {
                var bubbles = Bubbles(chart.Refreshed());
                chart.Click(bubbles[0]);
                Assert.Contains("Alpha", Texts(chart.Host.Render()));
                // Clicking another bubble switches the popup to that bubble's event.
                Assert.True(chart.Click(bubbles[1]));
                var texts = Texts(chart.Host.Render());
                Assert.True(texts.Contains("Beta") && !texts.Contains("Alpha"));
                // Clicking the bubble of the open popup closes it.
                Assert.True(chart.Click(bubbles[1]));
                Assert.DoesNotContain("Beta", Texts(chart.Host.Render()));

                chart.Click(bubbles[0]);
                var popup = chart.Host.Render().Single(i => i.Kind == "fill" && i.Color == new Color(30, 30, 35, 245)).Rect;
                // A click inside the popup body, 30 px in from its corner, is handled and closes
                // the popup.
                Assert.True(chart.Host.Click(popup.X + 30, popup.Y + 30));
                Assert.DoesNotContain("Alpha", Texts(chart.Host.Render()));

                chart.Click(bubbles[0]);
                var branding = chart.Host.Render().Single(i => i.Text == "Galvonia").Rect;
                // Clicking the brand text opens its link, which the PATH opener set up by
                // NewsChart records.
                Assert.True(chart.Click(branding));
                Assert.True(LinkOpened("https://galvonia.example/?Patch=partner"));

                // A click at (480, 90) opens the events' link, while (100, 40) is not handled.
                Assert.True(chart.Host.Click(480, 90));
                Assert.True(LinkOpened("https://news.example/a"));
                Assert.False(chart.Host.Click(100, 40));
            }
        }
    }
}

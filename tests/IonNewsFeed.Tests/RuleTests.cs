/*
 * Each case puts a small events file behind the local server, lets the indicator fetch it, and
 * checks one rule through drawn bubbles, panel rows or printed output. A bubble centered on X(n)
 * sits on bar n. Tests that change the events file set PollIntervalSeconds to 0 and call Tick so
 * that the indicator fetches again.
 */
using System.IO;
using System.Linq;
using Xunit;
using static IonNewsFeedTests.NewsChart;

namespace IonNewsFeedTests
{
    // The rules and error paths that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Impact_filters_hide_their_impact_count_unknown_as_low_and_let_prep_pass()
        {
            // The unknown impact "severe" counts as low, so it is hidden along with the medium and
            // low events. The prep event shows although its impact matches no filter. Only h (bar
            // 1) and p (bar 5) remain.
            var events = Events(Event("h", "10:01:00"), Event("m", "10:02:00", impact: "medium"), Event("l", "10:03:00", impact: "low"),
                Event("u", "10:04:00", impact: "severe"), Event("p", "10:05:00", impact: "prep", type: "prep", scheduled: "10:05:00"));
            using (var chart = new NewsChart(events, i => { i.ShowMediumImpact = false; i.ShowLowImpact = false; }))
            {
                Assert.Equal(new[] { X(1), X(5) }, Bubbles(chart.Refreshed()).Select(b => b.X + b.Width / 2));
            }
        }

        /// <summary>
        /// 09:55 is before the first bar yet lands on bar 0. 10:09:30 lands on bar 9. 10:11, past
        /// the last bar, draws nothing. A scheduled event at 10:14 is placed by extrapolating the
        /// 1-minute period to bar 14, X = 1160, beyond the 1000 px panel.
        /// </summary>
        [Theory]
        [InlineData("09:55:00", "breaking", null, 0)]
        [InlineData("10:09:30", "breaking", null, 9)]
        [InlineData("10:11:00", "breaking", null, -1)]
        [InlineData("10:01:00", "scheduled", "10:14:00", 14)]
        public void Events_outside_the_bars_are_placed_by_time_and_bar_period(string at, string type, string scheduled, int bar)
        {
            using (var chart = new NewsChart(Events(Event("a", at, type: type, scheduled: scheduled))))
            {
                Assert.Equal(bar < 0 ? new float[0] : new[] { X(bar) }, Bubbles(chart.Refreshed()).Select(b => b.X + b.Width / 2));
            }
        }

        [Theory]
        [InlineData("bearish", true)]
        [InlineData("flat", false)]
        public void Bearish_bubbles_sit_above_the_high_and_the_rest_below_the_low(string sentiment, bool above)
        {
            using (var chart = new NewsChart(Events(Event("a", "10:03:00", sentiment: sentiment))))
            {
                // Bar 3 has high 104 and low 102. A bearish bubble's top is 80 px above the high
                // (60 offset plus 20 size), Y(104) − 80 ≈ 241.8. A flat bubble's top is 60 px
                // below the low, Y(102) + 60 ≈ 469.1.
                Assert.Equal(above ? Y(104) - 80 : Y(102) + 60, Bubbles(chart.Refreshed()).Single().Top, 2);
            }
        }

        [Fact]
        public void An_open_popup_stays_open_across_marker_updates()
        {
            using (var chart = new NewsChart(Events(Event("a", "10:03:00", headline: "Alpha"))))
            {
                chart.Click(Bubbles(chart.Refreshed()).Single());
                // A Tick reprocesses the bars, and the popup opened before it must survive.
                chart.Host.Tick();
                Assert.Contains("Alpha", Texts(chart.Host.Render()));
            }
        }

        [Fact]
        public void A_later_poll_updates_a_known_event_without_adding_a_row()
        {
            using (var chart = new NewsChart(Events(Event("a", "10:03:00")), i => i.PollIntervalSeconds = 0))
            {
                chart.Click(Bubbles(chart.Refreshed()).Single());
                Assert.Contains("Summary", Texts(chart.Host.Render()));
                // Same id with new sentiment and summary. The row and the open popup should change
                // in place rather than grow.
                File.WriteAllText(chart.EventsFile, Events(Event("a", "10:03:00", sentiment: "bearish", summary: "Revised")));
                chart.Host.Tick();
                var screen = chart.Refreshed();
                Assert.Equal(new[] { "Dec 10, 10:03: Headline a [Bearish]" }, Rows(screen));
                Assert.True(Texts(screen).Contains("Revised") && Texts(screen).Contains("Bearish"));
            }
        }

        /// <summary>
        /// Either the server is gone, so the indicator prints its fetch error, or the file is not
        /// JSON, so the server fails to parse it and logs a 500.
        /// </summary>
        [Theory]
        [InlineData(true, "NewsEvents: Error fetching events")]
        [InlineData(false, "GET /events?days_back=5 500")]
        public void A_failed_request_keeps_what_was_shown(bool serverGone, string printed)
        {
            using (var chart = new NewsChart(Events(Event("a", "10:03:00")), i => i.PollIntervalSeconds = 0))
            {
                var shown = Rows(chart.Refreshed());
                if (serverGone)
                    chart.Server.Dispose();
                else
                    File.WriteAllText(chart.EventsFile, "not json");
                chart.Host.Tick();
                // Printed waits because the failure is reported off the test thread. Render is
                // used after it, not Refreshed, and the earlier rows must remain.
                Assert.True(Printed(printed));
                Assert.Equal(shown, Rows(chart.Host.Render()));
            }
        }

        [Fact]
        public void Headlines_past_58_characters_are_cut_to_55_and_dots()
        {
            // 58 characters are kept whole, while 59 are cut to 55 followed by "...".
            var exact = new string('a', 58);
            var longer = new string('b', 59);
            using (var chart = new NewsChart(Events(Event("a", "10:01:00", headline: exact), Event("b", "10:02:00", headline: longer))))
            {
                Assert.Equal(new[] { "Dec 10, 10:02: " + new string('b', 55) + "... [Bullish]", "Dec 10, 10:01: " + exact + " [Bullish]" },
                    Rows(chart.Refreshed()));
            }
        }

        [Fact]
        public void A_panel_row_whose_url_is_not_http_is_not_handled()
        {
            using (var chart = new NewsChart(Events(Event("a", "10:01:00", url: "ftp://news.example/a"))))
            {
                chart.Refreshed();
                // (200, 70) falls on the only panel row, whose ftp link is not opened, so the
                // click goes unhandled.
                Assert.False(chart.Host.Click(200, 70));
            }
        }
    }
}

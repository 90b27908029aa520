/*
 * Polls an HTTP endpoint for news events and keeps them in memory. Each event is mapped to a chart
 * bar, and Direct2D draws a headline panel, clickable bubbles near the bars, and popups that
 * expand to show detail. Fetches run on thread-pool tasks: one when the indicator goes realtime,
 * and more from a secondary one-minute series whenever the poll interval has passed. Results are
 * merged by Id into newsEvents, and the chart dispatcher then rebuilds markers and refreshes the
 * chart. The newsEvents list is also the lock object guarding the markers dictionary, which the
 * update, render and mouse paths all read. Rendering writes hit rectangles into markers and
 * panelRowBounds, and the click handler tests against those same rectangles, so clicks are
 * resolved against what the last render drew.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using System.Windows.Media;
using System.Windows.Input;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.WIC;
using Brush = SharpDX.Direct2D1.Brush;
using SolidColorBrush = SharpDX.Direct2D1.SolidColorBrush;
using Color = SharpDX.Color;
using Brushes = System.Windows.Media.Brushes;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Overlay indicator drawn on the price panel. Its state moves through OnStateChange: defaults,
    /// then a secondary series and the header image, then the HTTP client, then mouse subscription
    /// and fetching, then cleanup.
    /// </summary>
    public class IonNewsFeed : Indicator
    {
        // Configuration
        [NinjaScriptProperty]
        [Range(10, 300)]
        [Display(Name = "Poll Interval (seconds)", Description = "How often to check for new events", Order = 1, GroupName = "Parameters")]
        public int PollIntervalSeconds { get; set; }

        /// <summary>
        /// Sent as the days_back query parameter of every fetch. The server decides what that
        /// window covers, and the range limits it to 1–5.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 5)]
        [Display(Name = "Days Back", Description = "How many days of events to fetch", Order = 2, GroupName = "Parameters")]
        public int DaysBack { get; set; }

        /// <summary>
        /// Pixel height of a breaking-news bubble, which is also square. Scheduled bubbles are 1.8
        /// times as wide, and prep bubbles are twice as tall and 1.8 times that height wide. With
        /// 20: breaking 20x20, scheduled 36x20, prep 72x40.
        /// </summary>
        [NinjaScriptProperty]
        [Range(10, 60)]
        [Display(Name = "Bubble Size", Description = "Size of the event bubbles", Order = 3, GroupName = "Parameters")]
        public int BubbleSize { get; set; }

        /// <summary>
        /// Vertical pixel distance from the bar's high or low to the bubble. The bubble center sits
        /// at offset plus half the size, so offset 60 with size 20 puts the center 70 px from the
        /// price.
        /// </summary>
        [NinjaScriptProperty]
        [Range(30, 300)]
        [Display(Name = "Bubble Offset", Description = "Distance from bar to bubble", Order = 4, GroupName = "Parameters")]
        public int BubbleOffset { get; set; }

        /// <summary>
        /// Read only by UpdateMarkerPositions, so it hides bubbles and has no effect on the rows of
        /// the news panel.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show High Impact", Description = "Show high impact events", Order = 1, GroupName = "Filters")]
        public bool ShowHighImpact { get; set; }

        /// <summary>
        /// Like the other impact filters, it is checked against the lower-cased Impact string, so
        /// "Medium" and "MEDIUM" both match.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Medium Impact", Description = "Show medium impact events", Order = 2, GroupName = "Filters")]
        public bool ShowMediumImpact { get; set; }

        /// <summary>
        /// Besides "low", this also hides any impact value other than high, medium or prep. A null
        /// impact counts as "low".
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Low Impact", Description = "Show low impact events", Order = 3, GroupName = "Filters")]
        public bool ShowLowImpact { get; set; }

        /// <summary>
        /// Gates both panel drawing in OnRender and panel hit testing in the click handler. When it
        /// is off, clicks at the panel's position fall through to the markers.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show News Panel", Description = "Show fixed news panel in top-left", Order = 4, GroupName = "Filters")]
        public bool ShowNewsPanel { get; set; }

        /// <summary>
        /// Left edge of the panel in panel pixels. DrawNewsPanel and the click handler both read
        /// it, so the drawn panel and its click area move together.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 500)]
        [Display(Name = "News Panel X", Description = "Horizontal position of news panel", Order = 5, GroupName = "Filters")]
        public int NewsPanelX { get; set; }

        /// <summary>
        /// Top edge of the panel in panel pixels. Rows start 34 px below it, after the 30 px header
        /// and 4 px of spacing.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 500)]
        [Display(Name = "News Panel Y", Description = "Vertical position of news panel", Order = 6, GroupName = "Filters")]
        public int NewsPanelY { get; set; }

        // Colors
        [XmlIgnore]
        [Display(Name = "Bullish Color", Order = 1, GroupName = "Colors")]
        public System.Windows.Media.Brush BullishColor { get; set; }

        /// <summary>
        /// String form of the brush for workspace XML. The brush property itself is XmlIgnore, so
        /// saving and loading go through Serialize.BrushToString and StringToBrush.
        /// </summary>
        [Browsable(false)]
        public string BullishColorSerializable
        {
            // Called when the workspace is saved, turning the current brush into its text form.
            get { return Serialize.BrushToString(BullishColor); }
            // Called when the workspace is loaded, rebuilding the brush from the stored text.
            set { BullishColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Bearish Color", Order = 2, GroupName = "Colors")]
        public System.Windows.Media.Brush BearishColor { get; set; }

        /// <summary>
        /// Same serialization wrapper, for the bearish brush.
        /// </summary>
        [Browsable(false)]
        public string BearishColorSerializable
        {
            get { return Serialize.BrushToString(BearishColor); }
            set { BearishColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Flat Color", Order = 3, GroupName = "Colors")]
        public System.Windows.Media.Brush FlatColor { get; set; }

        /// <summary>
        /// Same serialization wrapper, for the flat brush.
        /// </summary>
        [Browsable(false)]
        public string FlatColorSerializable
        {
            get { return Serialize.BrushToString(FlatColor); }
            set { FlatColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "High Impact Color", Order = 4, GroupName = "Colors")]
        public System.Windows.Media.Brush HighImpactColor { get; set; }

        /// <summary>
        /// Same serialization wrapper, for the high-impact brush.
        /// </summary>
        [Browsable(false)]
        public string HighImpactColorSerializable
        {
            get { return Serialize.BrushToString(HighImpactColor); }
            set { HighImpactColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Medium Impact Color", Order = 5, GroupName = "Colors")]
        public System.Windows.Media.Brush MediumImpactColor { get; set; }

        /// <summary>
        /// Same serialization wrapper, for the medium-impact brush.
        /// </summary>
        [Browsable(false)]
        public string MediumImpactColorSerializable
        {
            get { return Serialize.BrushToString(MediumImpactColor); }
            set { MediumImpactColor = Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "Low Impact Color", Order = 6, GroupName = "Colors")]
        public System.Windows.Media.Brush LowImpactColor { get; set; }

        /// <summary>
        /// Same serialization wrapper, for the low-impact brush.
        /// </summary>
        [Browsable(false)]
        public string LowImpactColorSerializable
        {
            get { return Serialize.BrushToString(LowImpactColor); }
            set { LowImpactColor = Serialize.StringToBrush(value); }
        }

        // State
        private readonly string ApiBase = Environment.GetEnvironmentVariable("IONNEWSFEED_API") ?? "http://203.0.113.10";
        /// <summary>
        /// Created in DataLoaded with a 10 second timeout and disposed in Terminated. Fetches
        /// started before or after that window would find it null, and the exception would be
        /// caught and printed.
        /// </summary>
        private System.Net.Http.HttpClient httpClient;
        /// <summary>
        /// Master event list, merged by Id. It is also the monitor locked by every path that reads
        /// or rebuilds markers.
        /// </summary>
        private List<NewsEvent> newsEvents = new List<NewsEvent>();
        /// <summary>
        /// Keyed by event Id and rebuilt from scratch on each UpdateMarkerPositions. Drawing writes
        /// its bounds, and the click handler reads them.
        /// </summary>
        private Dictionary<string, NewsEventMarker> markers = new Dictionary<string, NewsEventMarker>();
        /// <summary>
        /// Starts at MinValue, so the first realtime bar update triggers a fetch. It is set only
        /// when a request returns without throwing, so a failed request is retried on the next bar
        /// update.
        /// </summary>
        private DateTime lastFetchTime = DateTime.MinValue;
        /// <summary>
        /// Set on the UI thread once the click handler is attached. Terminated detaches the handler
        /// only if this is true.
        /// </summary>
        private bool isMouseSubscribed;
        /// <summary>
        /// Row rectangles keyed by event Id. DrawNewsPanel clears and refills it every render, so
        /// only the rows currently shown are clickable.
        /// </summary>
        private Dictionary<string, RectangleF> panelRowBounds = new Dictionary<string, RectangleF>();

        // Header image support
        private System.Windows.Media.Imaging.BitmapImage headerBitmapImage;
        /// <summary>
        /// True only after Configure found the cached file and decoded it. OnRenderTargetChanged
        /// requires it before building the Direct2D bitmap from the same file.
        /// </summary>
        private bool headerImageLoaded = false;

        // SharpDX resources
        private SharpDX.Direct2D1.Brush bullishBrushDx;
        private SharpDX.Direct2D1.Brush bearishBrushDx;
        private SharpDX.Direct2D1.Brush flatBrushDx;
        private SharpDX.Direct2D1.Brush popupBackgroundBrushDx;
        private SharpDX.Direct2D1.Brush popupBorderBrushDx;
        private SharpDX.Direct2D1.Brush textBrushDx;
        /// <summary>
        /// Text formats depend only on the shared DirectWrite factory, but they are created and
        /// disposed together with the render-target brushes.
        /// </summary>
        private SharpDX.DirectWrite.TextFormat textFormatSmall;
        private SharpDX.DirectWrite.TextFormat textFormatNormal;
        private SharpDX.DirectWrite.TextFormat textFormatBold;
        private SharpDX.DirectWrite.TextFormat textFormatPanel;
        private SharpDX.DirectWrite.TextFormat textFormatBadge;
        /// <summary>
        /// Device-dependent copy of the header image. While it is null, the panel header falls back
        /// to text.
        /// </summary>
        private SharpDX.Direct2D1.Bitmap headerBitmapDx;

        /// <summary>
        /// Event as stored after merging, with Timestamp and ScheduledTime already parsed. Later
        /// fetches refresh only Summary, Sentiment, Status and Actual.
        /// </summary>
        public class NewsEvent
        {
            public string Id { get; set; }
            /// <summary>
            /// Parsed with DateTime.TryParse from the server string. Breaking events are placed on
            /// bars by this value.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public string Headline { get; set; }
            public string Summary { get; set; }
            public string Sentiment { get; set; } // "Bullish", "Bearish", "Flat"
            public string Impact { get; set; } // "high", "medium", "low" or "prep"
            public string Source { get; set; }
            public string Url { get; set; } // Source page URL
            public string EventType { get; set; } // "breaking", "scheduled" or "prep"
            public string Status { get; set; }
            /// <summary>
            /// Null when the server sent no value or it did not parse. Scheduled and prep events
            /// fall back to Timestamp for bar placement.
            /// </summary>
            public DateTime? ScheduledTime { get; set; }
            public string Actual { get; set; }
            public string Forecast { get; set; }
            public string Previous { get; set; }
        }

        /// <summary>
        /// Per-event placement on the chart. UpdateMarkerPositions sets BarIndex and IsAbove, and
        /// the draw methods fill in the three bounds for hit testing.
        /// </summary>
        public class NewsEventMarker
        {
            public NewsEvent Event { get; set; }
            /// <summary>
            /// May be past the last loaded bar for future scheduled events. The draw methods
            /// extrapolate the x position for those.
            /// </summary>
            public int BarIndex { get; set; }
            /// <summary>
            /// Written by DrawBubble each render. It stays empty until the bubble has been drawn
            /// once, so a fresh marker cannot be clicked before the next render.
            /// </summary>
            public RectangleF BubbleBounds { get; set; }
            public RectangleF PopupBounds { get; set; }
            public RectangleF BrandingBounds { get; set; }
            /// <summary>
            /// Carried over by Id when markers are rebuilt, so an open popup survives a fetch or a
            /// new bar.
            /// </summary>
            public bool IsExpanded { get; set; }
            /// <summary>
            /// True only for bearish sentiment, which anchors the bubble above the bar high. Every
            /// other sentiment goes below the low.
            /// </summary>
            public bool IsAbove { get; set; }
        }

        public class ApiResponse
        {
            public List<NewsEventData> Events { get; set; }
        }

        /// <summary>
        /// Raw field strings as pulled from the JSON text. Missing or non-string fields arrive as
        /// empty strings, and JSON null arrives as null.
        /// </summary>
        public class NewsEventData
        {
            public string Id { get; set; }
            /// <summary>
            /// Kept as text until merge time, where an unparseable value causes a new event to be
            /// dropped.
            /// </summary>
            public string Timestamp { get; set; }
            public string Headline { get; set; }
            public string Summary { get; set; }
            public string Sentiment { get; set; }
            public string Impact { get; set; }
            public string Source { get; set; }
            public string Url { get; set; }
            public string EventType { get; set; }
            public string Status { get; set; }
            public string ScheduledTime { get; set; }
            public string Actual { get; set; }
            public string Forecast { get; set; }
            public string Previous { get; set; }
        }

        /// <summary>
        /// NinjaTrader calls this at each state transition. Resources are created in the state
        /// where the platform allows them and released in Terminated.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "IonNewsFeed. Displays real-time AI-filtered macro news headlines with bullish/bearish/flat sentiment badges, and clickable bubbles on price bars that expand to reveal AI-generated summaries. For any feature requests/bug fixes, reach out to MelraTor on GalvoNia discord. :)";
                Name = "IonNewsFeed";
                // OnBarUpdate runs on every price change, so the poll-interval check runs often
                // but only starts a fetch once the interval has elapsed.
                Calculate = Calculate.OnPriceChange;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                // Keeps OnBarUpdate, and with it polling, running while the chart is not visible.
                IsSuspendedWhileInactive = false;

                PollIntervalSeconds = 30;
                DaysBack = 5;
                BubbleSize = 20;
                BubbleOffset = 60;
                ShowHighImpact = true;
                ShowMediumImpact = true;
                ShowLowImpact = true;
                ShowNewsPanel = true;
                NewsPanelX = 15;
                NewsPanelY = 25;
                BullishColor = Brushes.Lime;
                BearishColor = Brushes.Red;
                FlatColor = Brushes.Gray;
                HighImpactColor = Brushes.Red;
                MediumImpactColor = Brushes.Orange;
                LowImpactColor = Brushes.Yellow;
            }
            else if (State == State.Configure)
            {
                // Secondary one-minute series, seen as BarsInProgress 1. It drives polling at a
                // steady pace whatever timeframe the chart uses.
                AddDataSeries(BarsPeriodType.Minute, 1);

                // Load header image from NinjaTrader's standard cache location
                try
                {
                    // Header image cache under the user data folder. It is downloaded once when
                    // missing, and later sessions reuse the file.
                    var cacheDir = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "images");
                    var imagePath = System.IO.Path.Combine(cacheDir, "news_header.jpg");

                    if (!System.IO.Directory.Exists(cacheDir))
                    {
                        System.IO.Directory.CreateDirectory(cacheDir);
                    }

                    // A failed download is only printed. The Exists check below then skips
                    // loading, and the panel shows the text header.
                    if (!System.IO.File.Exists(imagePath))
                    {
                        try
                        {
                            using (var client = new System.Net.WebClient())
                            {
                                client.DownloadFile(ApiBase + "/static/news_header.jpg", imagePath);
                            }
                        }
                        catch (Exception downloadEx)
                        {
                            Print("NewsEvents: Error downloading header image - " + downloadEx.Message);
                        }
                    }

                    // OnLoad reads the whole file during EndInit, so the file is not kept open
                    // afterwards.
                    if (System.IO.File.Exists(imagePath))
                    {
                        headerBitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                        headerBitmapImage.BeginInit();
                        headerBitmapImage.UriSource = new Uri(imagePath);
                        headerBitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        headerBitmapImage.EndInit();
                        // A frozen WPF bitmap can be read from other threads. It is used here only
                        // as a flag, since the Direct2D bitmap is decoded again from the file
                        // path.
                        headerBitmapImage.Freeze();
                        headerImageLoaded = true;
                    }
                }
                catch (Exception ex)
                {
                    Print("NewsEvents: Error loading header image - " + ex.Message);
                    headerImageLoaded = false;
                }
            }
            else if (State == State.DataLoaded)
            {
                // Created here rather than in Configure, before any fetch can run. The 10 second
                // timeout means a stalled request ends with an exception that the fetch catches.
                httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);
            }
            else if (State == State.Realtime)
            {
                // First fetch as soon as live data starts, without waiting for the poll interval.
                // Task.Run keeps the request off the calling thread.
                Task.Run(() => FetchNewsEvents());
            }
            else if (State == State.Historical)
            {
                // ChartPanel belongs to the UI thread, so the handler is attached through the
                // chart dispatcher. The flag keeps a second Historical transition from attaching
                // it twice.
                if (!isMouseSubscribed && ChartControl != null)
                {
                    ChartControl.Dispatcher.InvokeAsync(() =>
                    {
                        if (ChartPanel != null)
                        {
                            ChartPanel.MouseLeftButtonDown += OnChartMouseLeftButtonDown;
                            isMouseSubscribed = true;
                        }
                    });
                }
            }
            else if (State == State.Terminated)
            {
                // Disposing and nulling the client makes any later fetch fail inside its try
                // block.
                if (httpClient != null)
                {
                    httpClient.Dispose();
                    httpClient = null;
                }

                if (isMouseSubscribed && ChartControl != null)
                {
                    // Detaching also runs on the dispatcher, because ChartPanel events must be
                    // touched from the UI thread.
                    ChartControl.Dispatcher.InvokeAsync(() =>
                    {
                        if (ChartPanel != null)
                        {
                            ChartPanel.MouseLeftButtonDown -= OnChartMouseLeftButtonDown;
                        }
                    });
                }

                // Releases the Direct2D brushes, text formats and header bitmap, even when the
                // render target was never created.
                DisposeSharpDxResources();
            }
        }

        /// <summary>
        /// Polling is driven by the one-minute series. Marker rebuilding is driven by the chart's
        /// own series, so new bars re-place events whose bar could not be found before.
        /// </summary>
        protected override void OnBarUpdate()
        {
            if (BarsInProgress == 1 && State == State.Realtime)
            {
                // For example, with a 30 second interval and the last completed fetch 31 s ago, a
                // new fetch starts.
                if ((DateTime.Now - lastFetchTime).TotalSeconds >= PollIntervalSeconds)
                {
                    Task.Run(() => FetchNewsEvents());
                }
            }

            if (BarsInProgress == 0)
            {
                // Re-maps events to bars as the chart grows, so a scheduled event extrapolated
                // into the future gets a real bar index once that bar exists.
                UpdateMarkerPositions();
            }
        }

        #region API Communication

        /// <summary>
        /// Runs on a thread-pool task. It requests events, merges them under the newsEvents lock,
        /// then asks the UI thread to rebuild markers and redraw. Because it is async void, every
        /// error must be caught here.
        /// </summary>
        private async void FetchNewsEvents()
        {
            try
            {
                // With DaysBack 5 the request path is "/events?days_back=5" on the configured base
                // address.
                var url = string.Format("{0}/events?days_back={1}", ApiBase, DaysBack);
                var response = await httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var jsonString = await response.Content.ReadAsStringAsync();
                    var events = ParseEventsJson(jsonString);

                    // An empty or unparseable response leaves the existing list unchanged. Events
                    // are never removed, so the list only grows during a session.
                    if (events != null && events.Count > 0)
                    {
                        lock (newsEvents)
                        {
                            foreach (var eventData in events)
                            {
                                // Linear search by Id for each incoming event, so a merge costs
                                // incoming count times stored count comparisons.
                                var existing = newsEvents.FirstOrDefault(e => e.Id == eventData.Id);

                                if (existing != null)
                                {
                                    // Only these four fields are refreshed for a known Id.
                                    // Headline, timestamps, impact and type keep the values from
                                    // the first time the event was seen.
                                    existing.Summary = eventData.Summary;
                                    existing.Sentiment = eventData.Sentiment;
                                    existing.Status = eventData.Status;
                                    existing.Actual = eventData.Actual;
                                }
                                else
                                {
                                    DateTime timestamp;
                                    // A new event whose timestamp does not parse is skipped and
                                    // not stored. The next fetch tries it again.
                                    if (DateTime.TryParse(eventData.Timestamp, out timestamp))
                                    {
                                        DateTime? scheduledTime = null;
                                        DateTime parsedScheduled;
                                        if (!string.IsNullOrEmpty(eventData.ScheduledTime) &&
                                            DateTime.TryParse(eventData.ScheduledTime, out parsedScheduled))
                                        {
                                            scheduledTime = parsedScheduled;
                                        }

                                        // The ?? defaults below apply only when the server sent
                                        // JSON null. A missing key arrives as an empty string, so
                                        // EventType would then be "" and be treated as breaking.
                                        newsEvents.Add(new NewsEvent
                                        {
                                            Id = eventData.Id,
                                            Timestamp = timestamp,
                                            Headline = eventData.Headline,
                                            Summary = eventData.Summary,
                                            Sentiment = eventData.Sentiment,
                                            Impact = eventData.Impact,
                                            Source = eventData.Source,
                                            Url = eventData.Url,
                                            EventType = eventData.EventType ?? "breaking",
                                            Status = eventData.Status ?? "released",
                                            ScheduledTime = scheduledTime,
                                            Actual = eventData.Actual,
                                            Forecast = eventData.Forecast,
                                            Previous = eventData.Previous
                                        });
                                    }
                                }
                            }
                        }

                        // Marker rebuilding and ForceRefresh must run on the chart's thread. This
                        // only queues the work, so the fetch returns without waiting for it.
                        if (ChartControl != null)
                        {
                            ChartControl.Dispatcher.InvokeAsync(() =>
                            {
                                UpdateMarkerPositions();
                                ForceRefresh();
                            });
                        }
                    }
                }

                // Set after any completed response, including a non-success status, so a server
                // error is not retried until the next interval.
                lastFetchTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                Print("NewsEvents: Error fetching events - " + ex.Message);
            }
        }

        /// <summary>
        /// Hand-written scan, not a JSON library. It finds the "events" key and the first '[' after
        /// it, then cuts out one {...} object at a time by brace counting. For
        /// {"events":[{"id":"a"},{"id":"b"}]}, the first object is followed by a comma before any
        /// ']' and the loop continues; the second is followed by ']' before any comma and the loop
        /// stops.
        /// </summary>
        private List<NewsEventData> ParseEventsJson(string json)
        {
            var events = new List<NewsEventData>();

            try
            {
                var eventsStart = json.IndexOf("\"events\"");
                // No "events" key returns an empty list, which the caller treats as nothing new.
                if (eventsStart < 0)
                    return events;

                var arrayStart = json.IndexOf("[", eventsStart);
                if (arrayStart < 0)
                    return events;

                var pos = arrayStart;

                while (true)
                {
                    var objStart = json.IndexOf("{", pos);
                    if (objStart < 0)
                        break;

                    // An object whose closing brace is never found ends the scan, keeping the
                    // objects already parsed.
                    var objEnd = FindMatchingBrace(json, objStart);
                    if (objEnd < 0)
                        break;

                    var objStr = json.Substring(objStart, objEnd - objStart + 1);
                    var eventData = ParseSingleEvent(objStr);

                    if (eventData != null)
                    {
                        events.Add(eventData);
                    }

                    // Resumes just after the closing brace, so the next IndexOf("{") finds the
                    // following object and not a nested one.
                    pos = objEnd + 1;

                    var nextComma = json.IndexOf(",", pos);
                    var nextArrayEnd = json.IndexOf("]", pos);

                    // Stops when the next ']' comes before the next ',', or when no comma remains.
                    // Scanning therefore ends at the array's close and ignores braces later in the
                    // response.
                    if (nextArrayEnd >= 0 && (nextComma < 0 || nextArrayEnd < nextComma))
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse errors are printed and whatever was collected before the error is still
                // returned.
                Print("NewsEvents: JSON parse error - " + ex.Message);
            }

            return events;
        }

        /// <summary>
        /// Returns the index where the running count of '{' minus '}' falls back to zero, starting
        /// at openPos, or -1 if the text ends first. Every brace character counts, including any
        /// inside string values.
        /// </summary>
        private int FindMatchingBrace(string json, int openPos)
        {
            int braceCount = 0;

            for (int i = openPos; i < json.Length; i++)
            {
                if (json[i] == '{')
                    braceCount++;
                else if (json[i] == '}')
                    braceCount--;

                if (braceCount == 0)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Builds one record by running a separate regex per field over the object text. It never
        /// returns null.
        /// </summary>
        private NewsEventData ParseSingleEvent(string json)
        {
            return new NewsEventData
            {
                Id = ExtractJsonValue(json, "id"),
                Timestamp = ExtractJsonValue(json, "timestamp"),
                Headline = ExtractJsonValue(json, "headline"),
                Summary = ExtractJsonValue(json, "summary"),
                Sentiment = ExtractJsonValue(json, "sentiment"),
                Impact = ExtractJsonValue(json, "impact"),
                Source = ExtractJsonValue(json, "source"),
                Url = ExtractJsonValue(json, "url"),
                EventType = ExtractJsonValue(json, "event_type"),
                Status = ExtractJsonValue(json, "status"),
                ScheduledTime = ExtractJsonValue(json, "scheduled_time"),
                Actual = ExtractJsonValue(json, "actual"),
                Forecast = ExtractJsonValue(json, "forecast"),
                Previous = ExtractJsonValue(json, "previous")
            };
        }

        /// <summary>
        /// Has three outcomes. A quoted string returns its raw content, up to the next double quote
        /// and with escape sequences left as written. A literal null returns null. A missing key or
        /// a non-string value such as a number or true returns "". For "actual": 3.2 the result is
        /// "".
        /// </summary>
        private string ExtractJsonValue(string json, string key)
        {
            var pattern = "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"";
            // Regex.Match takes the first occurrence anywhere in the object text, so a key
            // repeated in a nested object could be picked up first.
            var match = System.Text.RegularExpressions.Regex.Match(json, pattern);

            if (match.Success)
                return match.Groups[1].Value;

            pattern = "\"" + key + "\"\\s*:\\s*null";
            if (System.Text.RegularExpressions.Regex.IsMatch(json, pattern))
                return null;

            return "";
        }

        #endregion

        #region Marker Updates

        /// <summary>
        /// Rebuilds the markers dictionary from newsEvents in timestamp order, under the same lock
        /// that rendering and clicks use. Previous IsExpanded flags are copied over by Id. Returns
        /// at once when the chart has no bars.
        /// </summary>
        private void UpdateMarkerPositions()
        {
            if (ChartBars == null || ChartBars.Bars == null || ChartBars.Count == 0)
                return;

            lock (newsEvents)
            {
                // Copied before clearing, so expanded state can still be looked up by Id after
                // markers is emptied.
                var previousMarkers = new Dictionary<string, NewsEventMarker>(markers);
                markers.Clear();

                foreach (var evt in newsEvents.OrderBy(e => e.Timestamp))
                {
                    // A null Impact is treated as "low", so it is hidden when low impact is
                    // switched off.
                    var impact = evt.Impact?.ToLower() ?? "low";
                    if ((impact == "high" && !ShowHighImpact) ||
                        (impact == "medium" && !ShowMediumImpact) ||
                        (impact == "low" && !ShowLowImpact))
                        continue;

                    // Catches impact values the first check does not name. For example, "unknown"
                    // with ShowLowImpact off is skipped, and with it on it is shown. "prep" events
                    // are always allowed through.
                    if (impact != "high" && impact != "medium" && impact != "prep" && !ShowLowImpact)
                        continue;

                    var isScheduled = evt.EventType == "scheduled" || evt.EventType == "prep";
                    // Scheduled and prep events are placed by their scheduled time when they have
                    // one. Everything else uses Timestamp.
                    var timeToMatch = isScheduled && evt.ScheduledTime.HasValue
                        ? evt.ScheduledTime.Value
                        : evt.Timestamp;

                    var barIndex = FindBarIndexForTime(timeToMatch);

                    // Scheduled and prep markers may point past the last bar, which DrawBubble
                    // extrapolates. Breaking events must land on a loaded bar. Events earlier than
                    // the first bar map to index 0 and are kept.
                    if (isScheduled ? (barIndex < 0) : (barIndex < 0 || barIndex >= ChartBars.Count))
                        continue;

                    var sentiment = evt.Sentiment?.ToLower();
                    // Only "bearish" goes above the bar. Bullish, flat and unknown sentiments all
                    // sit below the low.
                    var isAbove = sentiment == "bearish";

                    // Keyed by Id, so if two events share an Id the later-timestamped one replaces
                    // the earlier.
                    markers[evt.Id] = new NewsEventMarker
                    {
                        Event = evt,
                        BarIndex = barIndex,
                        IsExpanded = previousMarkers.ContainsKey(evt.Id) ? previousMarkers[evt.Id].IsExpanded : false,
                        IsAbove = isAbove
                    };
                }
            }
        }

        /// <summary>
        /// Maps a time to a bar index. Times before the first bar give 0. Times after the last bar
        /// give an extrapolated future index. Anything else uses a binary search for the last bar
        /// whose time is at or before the target. Returns -1 only when no bars are loaded.
        /// </summary>
        private int FindBarIndexForTime(DateTime time)
        {
            if (ChartBars == null || ChartBars.Bars == null || ChartBars.Count == 0)
                return -1;

            var bars = ChartBars.Bars;
            var barsCount = ChartBars.Count;
            var firstBarTime = bars.GetTime(0);
            var lastBarTime = bars.GetTime(barsCount - 1);

            if (time < firstBarTime)
                return 0;

            // For future times, bar length in minutes comes from the period type, and whole
            // elapsed bars are added to the last index. With 5-minute bars, last bar at 10:00 and
            // target 10:17: 17 / 5 = 3.4, truncated to 3, giving index count-1+3.
            if (time > lastBarTime)
            {
                double barMinutes = 0;
                if (ChartBars.Bars.BarsPeriod.BarsPeriodType == BarsPeriodType.Minute)
                {
                    barMinutes = ChartBars.Bars.BarsPeriod.Value;
                }
                else if (ChartBars.Bars.BarsPeriod.BarsPeriodType == BarsPeriodType.Second)
                {
                    // Second bars convert to fractional minutes, so 30-second bars give 0.5 and
                    // each elapsed minute counts as two bars.
                    barMinutes = ChartBars.Bars.BarsPeriod.Value / 60.0;
                }
                else if (ChartBars.Bars.BarsPeriod.BarsPeriodType == BarsPeriodType.Day)
                {
                    barMinutes = ChartBars.Bars.BarsPeriod.Value * 24 * 60;
                }
                else
                {
                    // Other bar types, such as tick or range, take their length from the gap
                    // between the last two bars. With a single bar that gap is unknown and
                    // barMinutes stays 0.
                    if (barsCount >= 2)
                    {
                        var prevBarTime = bars.GetTime(barsCount - 2);
                        var timeDiff = lastBarTime - prevBarTime;
                        barMinutes = timeDiff.TotalMinutes;
                    }
                }

                if (barMinutes > 0)
                {
                    var timeDiff = time - lastBarTime;
                    var futureBars = (int)(timeDiff.TotalMinutes / barMinutes);
                    return barsCount - 1 + futureBars;
                }
                // When bar length cannot be worked out, the event is pinned to the last bar and
                // not pushed into the future.
                return barsCount - 1;
            }

            // Bar times are sorted ascending. The search keeps the right-most bar at or before the
            // target. With bars at 9:00, 9:05 and 9:10 and a target of 9:07, result is 1.
            int left = 0;
            int right = barsCount - 1;
            int result = 0;

            while (left <= right)
            {
                int mid = (left + right) / 2;
                var barTime = bars.GetTime(mid);

                if (barTime <= time)
                {
                    result = mid;
                    left = mid + 1;
                }
                else
                {
                    right = mid - 1;
                }
            }

            return result;
        }

        #endregion

        #region Mouse Interaction

        /// <summary>
        /// Tests hit areas in priority order: panel header branding, panel rows, then the rest of
        /// the panel, which swallows clicks. After that come marker branding, bubbles and open
        /// popups. Setting e.Handled stops the chart's own click handling. Any exception is printed
        /// and not rethrown into the UI.
        /// </summary>
        private void OnChartMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (ChartControl == null || ChartPanel == null) return;
                var p = e.GetPosition(ChartPanel);
                var point = new SharpDX.Vector2((float)p.X, (float)p.Y);

                if (ShowNewsPanel)
                {
                    // These sizes repeat DrawNewsPanel's layout, which is 500 px wide with a 30 px
                    // header. Both must change together or clicks will miss what is drawn.
                    float panelX = NewsPanelX;
                    float panelY = NewsPanelY;
                    float panelWidth = 500;
                    float headerHeight = 30;
                    float brandingWidth = 120;
                    // The branding hot zone is the right-most 120 px of the header strip.
                    float brandingX = panelX + panelWidth - brandingWidth;

                    if (point.X >= brandingX && point.X <= panelX + panelWidth &&
                        point.Y >= panelY && point.Y <= panelY + headerHeight)
                    {
                        // Opens the fixed page through the shell. Any launch failure is swallowed
                        // so the click still counts as handled.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://galvonia.example/?Patch=partner", UseShellExecute = true }); } catch { }
                        e.Handled = true;
                        return;
                    }

                    // Row rectangles come from the last panel render. A click opens the event's
                    // page only when the URL is absolute and uses http or https.
                    lock (newsEvents)
                    {
                        foreach (var evt in newsEvents)
                        {
                            if (panelRowBounds.ContainsKey(evt.Id))
                            {
                                var rowRect = panelRowBounds[evt.Id];
                                Uri rowUri;
                                if (rowRect.Contains(point) && !string.IsNullOrEmpty(evt.Url) &&
                                    Uri.TryCreate(evt.Url, UriKind.Absolute, out rowUri) &&
                                    (rowUri.Scheme == Uri.UriSchemeHttp || rowUri.Scheme == Uri.UriSchemeHttps))
                                {
                                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = rowUri.AbsoluteUri, UseShellExecute = true }); } catch { }
                                    e.Handled = true;
                                    return;
                                }
                            }
                        }
                    }

                    // Five rows make the panel 30 + 5*24 + 10 = 160 px tall, so the 200 px
                    // estimate covers every panel this code draws.
                    float estimatedPanelHeight = 200f;
                    bool insidePanel = point.X >= panelX && point.X <= panelX + panelWidth &&
                                       point.Y >= panelY && point.Y <= panelY + estimatedPanelHeight;

                    if (insidePanel)
                    {
                        // Returns without setting Handled, so a click on the panel body is not
                        // used for markers and still reaches the chart.
                        return;
                    }
                }

                if (markers == null || markers.Count == 0)
                    return;

                lock (newsEvents)
                {
                    // Markers are tested in dictionary order, and the first match ends the
                    // handler. Overlapping bubbles go to whichever comes first.
                    foreach (var marker in markers.Values)
                    {
                        if (marker == null) continue;

                        if (marker.IsExpanded)
                        {
                            // BrandingBounds is only meaningful while the popup is expanded,
                            // because the popup draw methods are what set it.
                            if (marker.BrandingBounds.Contains(point))
                            {
                                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://galvonia.example/?Patch=partner", UseShellExecute = true }); } catch { }
                                e.Handled = true;
                                return;
                            }
                        }

                        if (marker.BubbleBounds.Contains(point))
                        {
                            // Collapses every other marker first, so at most one popup stays open
                            // after a bubble click.
                            foreach (var otherMarker in markers.Values)
                            {
                                if (otherMarker != null && otherMarker != marker)
                                    otherMarker.IsExpanded = false;
                            }
                            // A second click on the same bubble closes its popup.
                            marker.IsExpanded = !marker.IsExpanded;
                            ForceRefresh();
                            e.Handled = true;
                            return;
                        }

                        if (marker.IsExpanded)
                        {
                            // A click anywhere inside an open popup closes it. The branding zone
                            // inside the popup was tested first, so it opens the page.
                            if (marker.PopupBounds.Contains(point))
                            {
                                marker.IsExpanded = false;
                                ForceRefresh();
                                e.Handled = true;
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Print("NewsEvents: Mouse click error - " + ex.Message);
            }
        }

        #endregion

        #region Rendering

        /// <summary>
        /// NinjaTrader calls this when the Direct2D render target is replaced. Brushes are bound to
        /// a render target, so everything is disposed and rebuilt against the new one. A null
        /// target leaves the fields null, and OnRender then draws nothing.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            DisposeSharpDxResources();

            if (RenderTarget != null)
            {
                // Sentiment and popup colors are fixed here. The colors chosen on the property
                // grid are not used for these brushes.
                bullishBrushDx = new SolidColorBrush(RenderTarget, new Color(0, 255, 100, 255));
                bearishBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 80, 80, 255));
                flatBrushDx = new SolidColorBrush(RenderTarget, Color.LightGray);
                popupBackgroundBrushDx = new SolidColorBrush(RenderTarget, new Color(30, 30, 35, 245));
                popupBorderBrushDx = new SolidColorBrush(RenderTarget, new Color(100, 100, 100, 255));
                textBrushDx = new SolidColorBrush(RenderTarget, Color.White);

                // Text formats come from the platform's shared DirectWrite factory.
                // textFormatBadge is centered on both axes so labels sit in the middle of their
                // badge or bubble.
                var factory = NinjaTrader.Core.Globals.DirectWriteFactory;
                textFormatSmall = new TextFormat(factory, "Arial", 14);
                textFormatNormal = new TextFormat(factory, "Arial", 16);
                textFormatBold = new TextFormat(factory, "Arial", FontWeight.Bold, FontStyle.Normal, 14);
                textFormatPanel = new TextFormat(factory, "Arial", 12);
                textFormatBadge = new TextFormat(factory, "Arial", 10);
                textFormatBadge.TextAlignment = TextAlignment.Center;
                textFormatBadge.ParagraphAlignment = ParagraphAlignment.Center;

                // Create DirectX bitmap for header image
                if (headerImageLoaded && headerBitmapImage != null)
                {
                    try
                    {
                        // The header is decoded from the cached file through WIC and converted to
                        // premultiplied BGRA, a pixel format Direct2D bitmaps accept. On failure
                        // the header falls back to text.
                        var cacheDir = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "images");
                        var imagePath = System.IO.Path.Combine(cacheDir, "news_header.jpg");
                        using (var wicFactory = new ImagingFactory())
                        using (var decoder = new BitmapDecoder(wicFactory, imagePath, DecodeOptions.CacheOnLoad))
                        using (var frame = decoder.GetFrame(0))
                        using (var converter = new FormatConverter(wicFactory))
                        {
                            converter.Initialize(frame, SharpDX.WIC.PixelFormat.Format32bppPBGRA);
                            headerBitmapDx = SharpDX.Direct2D1.Bitmap.FromWicBitmap(RenderTarget, converter);
                        }
                    }
                    catch (Exception ex)
                    {
                        Print("NewsEvents: Error creating header bitmap - " + ex.Message);
                        headerBitmapDx = null;
                    }
                }
            }
        }

        /// <summary>
        /// Null-safe disposal followed by nulling each field. OnRender and the draw methods check
        /// those fields, so drawing stops until the next OnRenderTargetChanged.
        /// </summary>
        private void DisposeSharpDxResources()
        {
            bullishBrushDx?.Dispose();
            bearishBrushDx?.Dispose();
            flatBrushDx?.Dispose();
            popupBackgroundBrushDx?.Dispose();
            popupBorderBrushDx?.Dispose();
            textBrushDx?.Dispose();
            textFormatSmall?.Dispose();
            textFormatNormal?.Dispose();
            textFormatBold?.Dispose();
            textFormatPanel?.Dispose();
            textFormatBadge?.Dispose();
            headerBitmapDx?.Dispose();

            bullishBrushDx = null;
            bearishBrushDx = null;
            flatBrushDx = null;
            popupBackgroundBrushDx = null;
            popupBorderBrushDx = null;
            textBrushDx = null;
            textFormatSmall = null;
            textFormatNormal = null;
            textFormatBold = null;
            textFormatPanel = null;
            textFormatBadge = null;
            headerBitmapDx = null;
        }

        /// <summary>
        /// Draws every bubble, then the news panel, then the expanded popups last, so popups cover
        /// the bubbles and the panel. Errors are printed with their stack trace and do not reach
        /// NinjaTrader's render loop.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            try
            {
                base.OnRender(chartControl, chartScale);
                if (RenderTarget == null || chartControl == null || chartScale == null)
                    return;

                // The brushes are null between disposal and recreation. Skipping the frame avoids
                // drawing with disposed resources.
                if (bullishBrushDx == null || bearishBrushDx == null || flatBrushDx == null)
                    return;

                if (Bars == null || ChartBars == null)
                    return;

                if (markers != null && markers.Count > 0)
                {
                    lock (newsEvents)
                    {
                        // Iterates a snapshot list so that DrawBubble can write marker bounds
                        // while markers is being enumerated.
                        var markersList = markers.Values.ToList();

                        foreach (var marker in markersList)
                        {
                            if (marker == null || marker.Event == null) continue;
                            DrawBubble(chartControl, chartScale, marker);
                        }
                    }
                }

                if (ShowNewsPanel)
                {
                    DrawNewsPanel(chartControl);
                }

                if (markers != null && markers.Count > 0)
                {
                    lock (newsEvents)
                    {
                        // Only expanded markers get a popup. The event type picks the sectioned
                        // prep layout or the standard news layout.
                        var expandedMarkers = markers.Values.ToList().Where(m => m != null && m.IsExpanded);
                        foreach (var marker in expandedMarkers)
                        {
                            if (marker.Event.EventType == "prep")
                            {
                                DrawPrepPopup(chartControl, chartScale, marker);
                            }
                            else
                            {
                                DrawPopup(chartControl, chartScale, marker);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Print("OnRender error: " + ex.Message + " at " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Shows the five most recent events that are neither scheduled nor prep, newest first.
        /// Each row's rectangle goes into panelRowBounds for the click handler. Impact filters are
        /// not applied here.
        /// </summary>
        private void DrawNewsPanel(ChartControl chartControl)
        {
            if (textFormatPanel == null || textFormatBadge == null)
                return;

            panelRowBounds.Clear();

            var panelX = NewsPanelX;
            var panelY = NewsPanelY;
            var panelWidth = 500;
            var rowHeight = 24;
            var headerHeight = 30;
            var maxEvents = 5;

            List<NewsEvent> recentEvents;
            lock (newsEvents)
            {
                // Filtered under the lock, then copied with ToList, so the drawing below works on
                // a stable list outside the lock.
                recentEvents = newsEvents
                    .Where(e => e.EventType != "scheduled" && e.EventType != "prep")
                    .OrderByDescending(e => e.Timestamp)
                    .Take(maxEvents)
                    .ToList();
            }

            // The height grows with the row count. Three events give 30 + 72 + 10 = 112. With no
            // events, one row is reserved for the placeholder text, giving 64.
            var panelHeight = headerHeight + (recentEvents.Count * rowHeight) + 10;
            if (recentEvents.Count == 0)
            {
                panelHeight = headerHeight + rowHeight + 10;
            }

            var bgRect = new RectangleF(panelX, panelY, panelWidth, panelHeight);
            var bgRectRounded = new RoundedRectangle { Rect = bgRect, RadiusX = 6, RadiusY = 6 };
            using (var bgBrushDx = new SolidColorBrush(RenderTarget, new Color(55, 55, 55, 255)))
                RenderTarget.FillRoundedRectangle(bgRectRounded, bgBrushDx);

            const float headerPadding = 4f;
            var headerRect = new RectangleF(panelX + headerPadding, panelY + headerPadding, panelWidth - headerPadding * 2, headerHeight - headerPadding);
            // The header image is stretched into the header strip inset by 4 px. Without it, a
            // title and a branding label are drawn as text.
            if (headerBitmapDx != null)
            {
                RenderTarget.DrawBitmap(headerBitmapDx, headerRect, 1.0f, SharpDX.Direct2D1.BitmapInterpolationMode.Linear);
            }
            else
            {
                using (var titleBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 255, 255, 255)))
                {
                    var titleRect = new RectangleF(panelX + 12, panelY + 6, 100, 24);
                    RenderTarget.DrawText("Newsfeed", textFormatBold, titleRect, titleBrushDx);
                }

                using (var brandingBrushDx = new SolidColorBrush(RenderTarget, new Color(100, 149, 237, 255)))
                {
                    var brandingRect = new RectangleF(panelX + panelWidth - 100, panelY + 8, 90, 20);
                    RenderTarget.DrawText("by Galvonia", textFormatPanel, brandingRect, brandingBrushDx);
                }
            }

            using (var borderBrushDx = new SolidColorBrush(RenderTarget, new Color(80, 80, 80, 255)))
                RenderTarget.DrawRoundedRectangle(bgRectRounded, borderBrushDx, 1);

            if (recentEvents.Count == 0)
            {
                using (var noDataBrushDx = new SolidColorBrush(RenderTarget, new Color(128, 128, 128, 255)))
                {
                    var noDataRect = new RectangleF(panelX + 12, panelY + headerHeight + 5, panelWidth - 24, 20);
                    RenderTarget.DrawText("No recent news events", textFormatPanel, noDataRect, noDataBrushDx);
                }
                return;
            }

            // The first row starts 4 px below the header, and each later row is 24 px lower.
            var currentY = panelY + headerHeight + 4;
            foreach (var evt in recentEvents)
            {
                var rowRect = new RectangleF(panelX, currentY, panelWidth, rowHeight);
                // The row rectangle spans the full panel width, so a click on the badge also opens
                // the row's link.
                panelRowBounds[evt.Id] = rowRect;

                // Uses the current culture and a 12-hour clock without AM/PM, so morning and
                // evening times look the same.
                var timeStr = evt.Timestamp.ToString("MMM d, h:mm");
                var headline = evt.Headline ?? "";
                // Headlines over 58 characters are cut to 55 plus "...". A 70-character headline
                // becomes 58 characters.
                if (headline.Length > 58)
                    headline = headline.Substring(0, 55) + "...";

                var displayText = timeStr + ": " + headline;

                using (var rowTextBrushDx = new SolidColorBrush(RenderTarget, new Color(220, 220, 220, 255)))
                {
                    var textRect = new RectangleF(panelX + 12, currentY, panelWidth - 75, rowHeight);
                    RenderTarget.DrawText(displayText, textFormatPanel, textRect, rowTextBrushDx);
                }

                // Any sentiment other than bullish or bearish, including null, shows a grey "Flat"
                // badge.
                var sentimentLower = evt.Sentiment?.ToLower() ?? "flat";
                Color sentimentColor;
                string sentimentText;

                switch (sentimentLower)
                {
                    case "bullish":
                        sentimentColor = new Color(34, 139, 34, 255);
                        sentimentText = "Bullish";
                        break;
                    case "bearish":
                        sentimentColor = new Color(220, 53, 69, 255);
                        sentimentText = "Bearish";
                        break;
                    default:
                        sentimentColor = new Color(108, 117, 125, 255);
                        sentimentText = "Flat";
                        break;
                }

                // The badge sits 60 px in from the panel's right edge. The row text rectangle ends
                // 75 px from the edge, so text and badge do not overlap.
                var badgeX = panelX + panelWidth - 60;
                var badgeY = currentY + 2;
                var badgeWidth = 46;
                var badgeHeight = 16;

                var badgeRect = new RectangleF(badgeX, badgeY, badgeWidth, badgeHeight);
                var badgeRectRounded = new RoundedRectangle { Rect = badgeRect, RadiusX = 3, RadiusY = 3 };

                using (var badgeBrushDx = new SolidColorBrush(RenderTarget, sentimentColor))
                    RenderTarget.FillRoundedRectangle(badgeRectRounded, badgeBrushDx);

                using (var badgeTextBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 255, 255, 255)))
                    RenderTarget.DrawText(sentimentText, textFormatBadge, badgeRect, badgeTextBrushDx);

                currentY += rowHeight;
            }
        }

        /// <summary>
        /// Works out the bubble's x from the bar index and y from the bar's high or low. It draws
        /// the guide lines and the bubble, and stores the bubble rectangle for click testing.
        /// </summary>
        private void DrawBubble(ChartControl chartControl, ChartScale chartScale, NewsEventMarker marker)
        {
            if (marker.BarIndex < 0 || ChartBars == null || ChartBars.Bars == null)
                return;

            if (popupBorderBrushDx == null)
                return;

            var isScheduled = marker.Event.EventType == "scheduled";
            var isPrepEvent = marker.Event.EventType == "prep";

            float x;

            // A future index is placed by extending the last bar spacing. With the last bar at x
            // 800, the one before at 790, and the marker 3 bars past the end, x = 800 + 10 * 3 =
            // 830.
            if (marker.BarIndex >= ChartBars.Count)
            {
                if (ChartBars.Count >= 2)
                {
                    var lastBarX = chartControl.GetXByBarIndex(ChartBars, ChartBars.Count - 1);
                    var secondLastBarX = chartControl.GetXByBarIndex(ChartBars, ChartBars.Count - 2);
                    var barWidth = lastBarX - secondLastBarX;
                    var barsBeyondEnd = marker.BarIndex - (ChartBars.Count - 1);
                    x = lastBarX + (barWidth * barsBeyondEnd);
                }
                else
                {
                    x = chartControl.GetXByBarIndex(ChartBars, ChartBars.Count - 1);
                }
            }
            else
            {
                x = chartControl.GetXByBarIndex(ChartBars, marker.BarIndex);
            }

            float y;
            // Loaded bars anchor to the high when the bubble goes above and to the low when it
            // goes below. Future bars have no price, so they use the vertical middle of the panel.
            if (marker.BarIndex < ChartBars.Count)
            {
                double priceAtBar;
                try
                {
                    priceAtBar = marker.IsAbove
                        ? ChartBars.Bars.GetHigh(marker.BarIndex)
                        : ChartBars.Bars.GetLow(marker.BarIndex);
                }
                catch
                {
                    // If the price lookup throws, nothing is drawn for this marker in this frame.
                    return;
                }
                y = chartScale.GetYByValue(priceAtBar);
            }
            else
            {
                y = ChartPanel.H / 2f;
            }

            // Scheduled and prep events get a faint dashed vertical line over the full panel
            // height, made of 6 px dashes with 4 px gaps, in purple for prep and grey for
            // scheduled.
            if (isScheduled || isPrepEvent)
            {
                if (ChartPanel != null)
                {
                    var chartPanelTop = 0f;
                    var chartPanelH = ChartPanel.H;

                    var lineColor = isPrepEvent ? new Color(147, 112, 219, 100) : new Color(180, 180, 180, 100);
                    using (var lineBrushDx = new SolidColorBrush(RenderTarget, lineColor))
                    {
                        var dashLength = 6f;
                        var gapLength = 4f;
                        var yPos = chartPanelTop;
                        while (yPos < chartPanelH)
                        {
                            var segmentEnd = Math.Min(yPos + dashLength, chartPanelH);
                            RenderTarget.DrawLine(
                                new SharpDX.Vector2(x, yPos),
                                new SharpDX.Vector2(x, segmentEnd),
                                lineBrushDx, 1.5f);
                            yPos = segmentEnd + gapLength;
                        }
                    }
                }
            }

            float bubbleY;
            // Scheduled and prep bubbles sit at mid-panel on their line, whatever the price.
            if ((isScheduled || isPrepEvent) && ChartPanel != null)
            {
                bubbleY = ChartPanel.H / 2f;
            }
            else
            {
                // The center is pushed away from the price by offset plus half the size. With a
                // low at y 400, offset 60 and size 20, a below-bar bubble is centered at 470. Half
                // of an odd size is rounded down by integer division.
                bubbleY = marker.IsAbove ? y - BubbleOffset - (BubbleSize / 2) : y + BubbleOffset + (BubbleSize / 2);
            }

            var impact = marker.Event.Impact?.ToLower();
            Color impactColor;
            // Fill color by impact with alpha 204 of 255. Impact values the switch does not name,
            // including null, get the blue default.
            switch (impact)
            {
                case "high":
                    impactColor = new Color(255, 50, 50, 204);
                    break;
                case "medium":
                    impactColor = new Color(255, 165, 0, 204);
                    break;
                case "prep":
                    impactColor = new Color(147, 112, 219, 204);
                    break;
                default:
                    impactColor = new Color(50, 150, 255, 204);
                    break;
            }

            // Breaking and prep markers get a short dashed connector from just off the price to
            // the bubble's near edge. Scheduled markers rely on their vertical line instead.
            if (!isScheduled)
            {
                var connectorStart = marker.IsAbove ? y - 2 : y + 2;
                var connectorEnd = marker.IsAbove ? bubbleY + (BubbleSize / 2) : bubbleY - (BubbleSize / 2);
                var dashColor = new Color(150, 150, 150, 77);
                using (var dashBrush = new SolidColorBrush(RenderTarget, dashColor))
                {
                    var dashLength = 3f;
                    var gapLength = 3f;
                    var yPos = connectorStart;
                    var direction = connectorEnd > connectorStart ? 1f : -1f;
                    var totalLength = Math.Abs(connectorEnd - connectorStart);
                    var drawn = 0f;
                    // Each pass draws up to 3 px of dash and then skips 3 px of gap. The last dash
                    // is cut so it does not pass connectorEnd.
                    while (drawn < totalLength)
                    {
                        var segLen = Math.Min(dashLength, totalLength - drawn);
                        var segEnd = yPos + direction * segLen;
                        RenderTarget.DrawLine(
                            new SharpDX.Vector2(x, yPos),
                            new SharpDX.Vector2(x, segEnd),
                            dashBrush, 1.5f);
                        drawn += dashLength + gapLength;
                        yPos = segEnd + direction * gapLength;
                    }
                }
            }

            var bubbleHeight = isPrepEvent ? BubbleSize * 2f : BubbleSize;
            var bubbleWidth = isPrepEvent ? bubbleHeight * 1.8f : (isScheduled ? BubbleSize * 1.8f : BubbleSize);

            var bubbleLeft = x - bubbleWidth / 2f;
            var bubbleTop = bubbleY - bubbleHeight / 2f;
            // Stored before drawing so the click handler tests exactly the rectangle drawn this
            // frame.
            marker.BubbleBounds = new RectangleF(bubbleLeft, bubbleTop, bubbleWidth, bubbleHeight);

            using (var impactBrushDx = new SolidColorBrush(RenderTarget, impactColor))
            {
                var bubbleRect = new RectangleF(bubbleLeft, bubbleTop, bubbleWidth, bubbleHeight);
                var bubbleRectRounded = new RoundedRectangle { Rect = bubbleRect, RadiusX = 5, RadiusY = 5 };
                RenderTarget.FillRoundedRectangle(bubbleRectRounded, impactBrushDx);

                using (var borderBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 255, 255, 180)))
                    RenderTarget.DrawRoundedRectangle(bubbleRectRounded, borderBrushDx, 1.5f);

                // The label depends on the type: "PREP" in a bold 16 pt format made per call,
                // "FED" in the badge format, or drawn lines for breaking news.
                if (isPrepEvent)
                {
                    using (var textBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 255, 255, 240)))
                    {
                        using (var textFormat = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", FontWeight.Bold, FontStyle.Normal, 16))
                        {
                            textFormat.TextAlignment = TextAlignment.Center;
                            textFormat.ParagraphAlignment = ParagraphAlignment.Center;
                            var textRect = new RectangleF(bubbleLeft, bubbleTop, bubbleWidth, bubbleHeight);
                            RenderTarget.DrawText("PREP", textFormat, textRect, textBrushDx);
                        }
                    }
                }
                else if (isScheduled)
                {
                    using (var textBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 255, 255, 240)))
                    {
                        var textRect = new RectangleF(bubbleLeft, bubbleTop, bubbleWidth, bubbleHeight);
                        RenderTarget.DrawText("FED", textFormatBadge, textRect, textBrushDx);
                    }
                }
                else
                {
                    using (var textBrushDx = new SolidColorBrush(RenderTarget, new Color(255, 255, 255, 240)))
                    {
                        // Three strokes inside the square bubble, inset by 28 percent of
                        // BubbleSize (5.6 px at size 20): up the left side, diagonally down to the
                        // bottom right, then up the right side.
                        var margin = BubbleSize * 0.28f;
                        var left = bubbleLeft + margin;
                        var right = bubbleLeft + BubbleSize - margin;
                        var top = bubbleTop + margin;
                        var bottom = bubbleTop + bubbleHeight - margin;
                        var strokeWidth = 2f;
                        RenderTarget.DrawLine(new SharpDX.Vector2(left, bottom), new SharpDX.Vector2(left, top), textBrushDx, strokeWidth);
                        RenderTarget.DrawLine(new SharpDX.Vector2(left, top), new SharpDX.Vector2(right, bottom), textBrushDx, strokeWidth);
                        RenderTarget.DrawLine(new SharpDX.Vector2(right, bottom), new SharpDX.Vector2(right, top), textBrushDx, strokeWidth);
                    }
                }
            }
        }

        /// <summary>
        /// Lays out a detail popup beside the expanded bubble. The height is worked out from the
        /// wrapped text, and the box is clamped inside the chart. It draws source, headline,
        /// summary and footer, and records PopupBounds and BrandingBounds for clicks.
        /// </summary>
        private void DrawPopup(ChartControl chartControl, ChartScale chartScale, NewsEventMarker marker)
        {
            if (marker.BarIndex < 0 || ChartBars == null || ChartBars.Bars == null)
                return;

            if (popupBackgroundBrushDx == null || popupBorderBrushDx == null || textBrushDx == null)
                return;

            if (textFormatSmall == null || textFormatNormal == null)
                return;

            if (ChartPanel == null)
                return;

            // Same x calculation as DrawBubble, so the popup centers on its bubble, including
            // extrapolated future positions.
            float x;
            if (marker.BarIndex >= ChartBars.Count)
            {
                if (ChartBars.Count >= 2)
                {
                    var lastBarX = chartControl.GetXByBarIndex(ChartBars, ChartBars.Count - 1);
                    var secondLastBarX = chartControl.GetXByBarIndex(ChartBars, ChartBars.Count - 2);
                    var barWidth = lastBarX - secondLastBarX;
                    var barsBeyondEnd = marker.BarIndex - (ChartBars.Count - 1);
                    x = lastBarX + (barWidth * barsBeyondEnd);
                }
                else
                {
                    x = chartControl.GetXByBarIndex(ChartBars, ChartBars.Count - 1);
                }
            }
            else
            {
                x = chartControl.GetXByBarIndex(ChartBars, marker.BarIndex);
            }

            float y;
            if (marker.BarIndex < ChartBars.Count)
            {
                double priceAtBar;
                try
                {
                    priceAtBar = marker.IsAbove
                        ? ChartBars.Bars.GetHigh(marker.BarIndex)
                        : ChartBars.Bars.GetLow(marker.BarIndex);
                }
                catch
                {
                    return;
                }
                var priceAtBarY = chartScale.GetYByValue(priceAtBar);
                // y is the bubble center, using the same formula as DrawBubble for markers
                // anchored to a price.
                y = marker.IsAbove
                    ? priceAtBarY - BubbleOffset - (BubbleSize / 2)
                    : priceAtBarY + BubbleOffset + (BubbleSize / 2);
            }
            else
            {
                y = ChartPanel.H / 2f;
            }

            var padding = 18f;
            var popupWidth = 600f;
            var lineHeight = 18f;

            // The wrap widths count characters, not pixels: 75 for the headline and 80 for the
            // summary.
            var wrappedHeadline = WrapText(marker.Event.Headline ?? "", 75);
            var wrappedSummary = WrapText(marker.Event.Summary ?? "", 80);
            var headlineLines = string.IsNullOrEmpty(wrappedHeadline) ? 1 : wrappedHeadline.Split('\n').Length;
            var summaryLines = string.IsNullOrEmpty(wrappedSummary) ? 1 : wrappedSummary.Split('\n').Length;

            var sourceHeight = 25f;
            var headlineHeight = headlineLines * (lineHeight + 2);
            var summaryHeight = summaryLines * lineHeight;
            var footerHeight = 85;

            // For example, a 2-line headline and a 4-line summary give 18 + 25 + 40 + 10 + 72 + 10
            // + 85 + 18 = 278 px. Anything below 200 is raised to 200.
            var popupHeight = padding + sourceHeight + headlineHeight + 10 + summaryHeight + 10 + footerHeight + padding;

            if (popupHeight < 200)
                popupHeight = 200;

            // The popup is centered on the bubble and placed on the bubble's side away from the
            // price. The clamps below keep it 5 px inside the chart, with the bottom clamp applied
            // last.
            var popupX = x - (popupWidth / 2);
            var popupY = marker.IsAbove
                ? y - (BubbleSize / 2) - popupHeight - 10
                : y + (BubbleSize / 2) + 10;

            if (popupX < 5)
                popupX = 5;
            if (popupX + popupWidth > chartControl.ActualWidth - 5)
                popupX = (float)chartControl.ActualWidth - popupWidth - 5;
            if (popupY < 5)
                popupY = 5;
            if (popupY + popupHeight > ChartPanel.ActualHeight - 5)
                popupY = (float)ChartPanel.ActualHeight - popupHeight - 5;

            // Stored so a click anywhere on the popup closes it.
            marker.PopupBounds = new RectangleF(popupX, popupY, popupWidth, popupHeight);

            var bgRect = new RectangleF(popupX, popupY, popupWidth, popupHeight);
            var bgRectRounded = new RoundedRectangle { Rect = bgRect, RadiusX = 8, RadiusY = 8 };
            RenderTarget.FillRoundedRectangle(bgRectRounded, popupBackgroundBrushDx);
            RenderTarget.DrawRoundedRectangle(bgRectRounded, popupBorderBrushDx, 2);

            var sourceText = string.Format("{0} | {1:MMM dd, yyyy h:mm tt}", marker.Event.Source, marker.Event.Timestamp);
            var sourceRect = new RectangleF(popupX + padding, popupY + padding, popupWidth - padding * 2, 22);
            // The source line is drawn with the flat sentiment brush as a muted color, whatever
            // the event's sentiment.
            RenderTarget.DrawText(sourceText, textFormatSmall, sourceRect, flatBrushDx);

            var headlineY = popupY + padding + sourceHeight;
            var headlineRect = new RectangleF(
                popupX + padding,
                headlineY,
                popupWidth - padding * 2,
                headlineHeight);

            var sentimentLower = marker.Event.Sentiment?.ToLower();
            Brush headlineColor;
            // Bullish and bearish headlines take the sentiment brushes. Any other value uses the
            // plain white text brush.
            switch (sentimentLower)
            {
                case "bullish":
                    headlineColor = bullishBrushDx;
                    break;
                case "bearish":
                    headlineColor = bearishBrushDx;
                    break;
                default:
                    headlineColor = textBrushDx;
                    break;
            }

            RenderTarget.DrawText(
                wrappedHeadline,
                textFormatNormal,
                headlineRect,
                headlineColor);

            var summaryY = headlineY + headlineHeight + 8;
            var summaryRect = new RectangleF(
                popupX + padding,
                summaryY,
                popupWidth - padding * 2,
                summaryHeight + 10);

            RenderTarget.DrawText(
                wrappedSummary,
                textFormatSmall,
                summaryRect,
                textBrushDx);

            // The footer starts 45 px above the bottom padding. The sentiment and impact lines sit
            // 23 px apart.
            var footerY = popupY + popupHeight - padding - 45;

            var sentimentText = "Sentiment: ";
            var sentimentValue = string.IsNullOrEmpty(marker.Event.Sentiment) ? "Unknown" : marker.Event.Sentiment;
            // Normalizes case for display. "BULLISH" becomes "Bullish", and an empty value shows
            // as "Unknown".
            sentimentValue = char.ToUpper(sentimentValue[0]) + sentimentValue.Substring(1).ToLower();
            var sentimentRect = new RectangleF(
                popupX + padding,
                footerY,
                90,
                20);
            RenderTarget.DrawText(sentimentText, textFormatSmall, sentimentRect, textBrushDx);

            var sentimentValueRect = new RectangleF(
                popupX + padding + 90,
                footerY,
                150,
                20);

            Color sentimentValueColor;
            switch (sentimentLower)
            {
                case "bullish":
                    sentimentValueColor = new Color(0, 255, 100, 255);
                    break;
                case "bearish":
                    sentimentValueColor = new Color(255, 80, 80, 255);
                    break;
                default:
                    sentimentValueColor = Color.LightGray;
                    break;
            }
            using (var sentimentBrushDx = new SolidColorBrush(RenderTarget, sentimentValueColor))
                RenderTarget.DrawText(sentimentValue, textFormatSmall, sentimentValueRect, sentimentBrushDx);

            var impactText = "Impact: ";
            var impactValue = string.IsNullOrEmpty(marker.Event.Impact) ? "Unknown" : marker.Event.Impact;
            // Same case normalization as sentiment. "high" shows as "High", and a missing impact
            // shows as "Unknown".
            impactValue = char.ToUpper(impactValue[0]) + impactValue.Substring(1).ToLower();
            var impactRect = new RectangleF(
                popupX + padding,
                footerY + 23,
                70,
                20);
            RenderTarget.DrawText(impactText, textFormatSmall, impactRect, textBrushDx);

            var impactValueRect = new RectangleF(
                popupX + padding + 70,
                footerY + 23,
                150,
                20);

            var impact = marker.Event.Impact?.ToLower();
            Color impactValueColor;
            // Impact text colors repeat the bubble fill colors at full opacity. Any other value,
            // including prep, gets blue.
            switch (impact)
            {
                case "high":
                    impactValueColor = new Color(255, 80, 80, 255);
                    break;
                case "medium":
                    impactValueColor = new Color(255, 165, 0, 255);
                    break;
                default:
                    impactValueColor = new Color(50, 150, 255, 255);
                    break;
            }
            using (var impactValueBrushDx = new SolidColorBrush(RenderTarget, impactValueColor))
                RenderTarget.DrawText(impactValue, textFormatSmall, impactValueRect, impactValueBrushDx);

            // The branding block is 180 px wide in the bottom-right corner, inside the padding.
            var brandingX = popupX + popupWidth - padding - 180;
            var brandingY = popupY + popupHeight - padding - 32;

            var poweredByText = "Powered by: ";
            var poweredByRect = new RectangleF(
                brandingX,
                brandingY,
                85,
                18);
            using (var poweredByBrushDx = new SolidColorBrush(RenderTarget, new Color(150, 150, 150, 200)))
                RenderTarget.DrawText(poweredByText, textFormatSmall, poweredByRect, poweredByBrushDx);

            var brandingText = "Galvonia";
            var brandingTextRect = new RectangleF(
                brandingX + 85,
                brandingY,
                95,
                18);
            using (var brandingBrushDx = new SolidColorBrush(RenderTarget, new Color(100, 180, 255, 255)))
                RenderTarget.DrawText(brandingText, textFormatBold, brandingTextRect, brandingBrushDx);

            var learnMoreText = "(click here to learn more)";
            var learnMoreRect = new RectangleF(
                brandingX,
                brandingY + 16,
                180,
                16);
            using (var learnMoreBrushDx = new SolidColorBrush(RenderTarget, new Color(150, 150, 150, 200)))
                RenderTarget.DrawText(learnMoreText, textFormatSmall, learnMoreRect, learnMoreBrushDx);

            // The 180x34 rectangle covers both branding lines, so a click on either opens the page
            // and does not close the popup.
            marker.BrandingBounds = new RectangleF(brandingX, brandingY, 180, 34);
        }

        /// <summary>
        /// Draws prep events as a large sectioned popup centered in the chart panel, not beside the
        /// bubble. Section titles are underlined, and bullet lines get a purple dot with an indent.
        /// </summary>
        private void DrawPrepPopup(ChartControl chartControl, ChartScale chartScale, NewsEventMarker marker)
        {
            if (marker.BarIndex < 0 || ChartBars == null || ChartBars.Bars == null)
                return;

            if (popupBackgroundBrushDx == null || popupBorderBrushDx == null || textBrushDx == null)
                return;

            if (textFormatSmall == null || textFormatNormal == null || textFormatBold == null)
                return;

            if (ChartPanel == null)
                return;

            var summaryContent = marker.Event.Summary ?? "";
            // Section order comes from dictionary enumeration of ParsePrepSections' result.
            var sections = ParsePrepSections(summaryContent);

            var padding = 24f;
            var popupWidth = 718f;
            var lineHeight = 22f;
            var sectionSpacing = 20f;
            var headerHeight = 28f;

            // Height estimate per section is 28 px of header, 8 px of gap, 22 px per line, and 20
            // px of spacing. Two sections with 3 and 2 lines give 122 + 100 = 222.
            float sectionsHeight = 0;
            foreach (var section in sections)
            {
                sectionsHeight += headerHeight;
                sectionsHeight += 8;
                foreach (var _ in section.Value)
                {
                    sectionsHeight += lineHeight;
                }
                sectionsHeight += sectionSpacing;
            }

            var titleHeight = 36f;
            var footerHeight = 50f;
            // Continuing the example: 24 + 36 + 222 + 50 + 24 = 356, which is below the minimum
            // and is raised to 400. The result is then capped at the panel height minus 40.
            var popupHeight = padding + titleHeight + sectionsHeight + footerHeight + padding;

            if (popupHeight < 400)
                popupHeight = 400;
            if (popupHeight > ChartPanel.H - 40)
                popupHeight = ChartPanel.H - 40;

            // Centered in the chart panel, whatever the bar the bubble is on.
            var popupX = (ChartPanel.W - popupWidth) / 2;
            var popupY = (ChartPanel.H - popupHeight) / 2;
            marker.PopupBounds = new RectangleF(popupX, popupY, popupWidth, popupHeight);

            var bgRect = new RectangleF(popupX, popupY, popupWidth, popupHeight);
            var bgRectRounded = new RoundedRectangle { Rect = bgRect, RadiusX = 10, RadiusY = 10 };
            using (var bgBrushDx = new SolidColorBrush(RenderTarget, new Color(25, 25, 35, 245)))
                RenderTarget.FillRoundedRectangle(bgRectRounded, bgBrushDx);

            using (var borderBrushDx = new SolidColorBrush(RenderTarget, new Color(147, 112, 219, 255)))
                RenderTarget.DrawRoundedRectangle(bgRectRounded, borderBrushDx, 2);

            var titleText = "DAILY MARKET PREP";
            var titleRect = new RectangleF(popupX + padding, popupY + padding, popupWidth - padding * 2, headerHeight);
            using (var titleBrushDx = new SolidColorBrush(RenderTarget, new Color(147, 112, 219, 255)))
                RenderTarget.DrawText(titleText, textFormatBold, titleRect, titleBrushDx);

            // Shows the scheduled time when it exists, otherwise the arrival timestamp.
            var eventTime = marker.Event.ScheduledTime ?? marker.Event.Timestamp;
            var timeText = eventTime.ToString("MMM dd, yyyy h:mm tt");
            var timeRect = new RectangleF(popupX + popupWidth - padding - 180, popupY + padding + 4, 180, 20);
            using (var timeBrushDx = new SolidColorBrush(RenderTarget, new Color(150, 150, 150, 200)))
            using (var timeFormat = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", 11))
            {
                timeFormat.TextAlignment = TextAlignment.Trailing;
                RenderTarget.DrawText(timeText, timeFormat, timeRect, timeBrushDx);
            }

            var currentY = popupY + padding + titleHeight + 10;

            using (var sectionTitleBrushDx = new SolidColorBrush(RenderTarget, new Color(200, 180, 255, 255)))
            using (var contentBrushDx = new SolidColorBrush(RenderTarget, new Color(220, 220, 230, 255)))
            using (var bulletBrushDx = new SolidColorBrush(RenderTarget, new Color(147, 112, 219, 200)))
            {
                foreach (var section in sections)
                {
                    var sectionTitleRect = new RectangleF(popupX + padding, currentY, popupWidth - padding * 2, 24);
                    RenderTarget.DrawText(section.Key, textFormatBold, sectionTitleRect, sectionTitleBrushDx);

                    // The underline length is estimated at 8 px per title character, not measured
                    // from the text.
                    var lineY = currentY + 20;
                    RenderTarget.DrawLine(
                        new SharpDX.Vector2(popupX + padding, lineY),
                        new SharpDX.Vector2(popupX + padding + section.Key.Length * 8, lineY),
                        sectionTitleBrushDx, 1);

                    currentY += 24 + 8;

                    foreach (var line in section.Value)
                    {
                        var trimmedLine = line.Trim();
                        // Lines starting with a bullet character or a hyphen get a drawn bullet
                        // and an 18 px indent. Their leading markers and spaces are stripped.
                        if (trimmedLine.StartsWith("•") || trimmedLine.StartsWith("-"))
                        {
                            var bulletRect = new RectangleF(popupX + padding, currentY, 15, lineHeight);
                            RenderTarget.DrawText("\u2022", textFormatNormal, bulletRect, bulletBrushDx);

                            var contentLine = trimmedLine.TrimStart('•', '-', ' ');
                            var contentRect = new RectangleF(
                                popupX + padding + 18,
                                currentY,
                                popupWidth - padding * 2 - 18,
                                lineHeight);
                            RenderTarget.DrawText(contentLine, textFormatSmall, contentRect, contentBrushDx);
                        }
                        else
                        {
                            var contentRect = new RectangleF(
                                popupX + padding,
                                currentY,
                                popupWidth - padding * 2,
                                lineHeight);
                            RenderTarget.DrawText(trimmedLine, textFormatSmall, contentRect, contentBrushDx);
                        }
                        currentY += lineHeight;
                    }

                    currentY += sectionSpacing;
                }
            }

            var brandingX = popupX + popupWidth - padding - 180;
            var brandingY = popupY + popupHeight - padding - 20;

            var poweredByText = "Powered by: ";
            var poweredByRect = new RectangleF(brandingX, brandingY, 85, 18);
            using (var poweredByBrushDx = new SolidColorBrush(RenderTarget, new Color(150, 150, 150, 200)))
                RenderTarget.DrawText(poweredByText, textFormatSmall, poweredByRect, poweredByBrushDx);

            var brandingText = "Galvonia";
            var brandingTextRect = new RectangleF(brandingX + 85, brandingY, 95, 18);
            using (var brandingBrushDx = new SolidColorBrush(RenderTarget, new Color(100, 180, 255, 255)))
                RenderTarget.DrawText(brandingText, textFormatBold, brandingTextRect, brandingBrushDx);

            // Records the clickable branding area for the prep layout. It is shorter than the
            // standard popup's because there is no second line.
            marker.BrandingBounds = new RectangleF(brandingX, brandingY, 180, 20);
        }

        /// <summary>
        /// Splits a prep summary into titled sections. Literal backslash-n and backslash-r
        /// sequences become real line breaks first, because the JSON extraction keeps escape
        /// sequences as written. A trimmed line of the form "[Title]" starts a section, and other
        /// non-blank lines join the current one. For "[Levels]\n- 5000\n[Notes]" the result is
        /// {Levels: ["- 5000"]}.
        /// </summary>
        private Dictionary<string, List<string>> ParsePrepSections(string content)
        {
            var result = new Dictionary<string, List<string>>();
            if (string.IsNullOrEmpty(content))
                return result;

            content = content.Replace("\\n", "\n");
            content = content.Replace("\\r", "\r");
            var lines = content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var currentSection = "";
            var currentLines = new List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    // A section is stored only when it has lines, so empty sections are dropped. A
                    // repeated title replaces the earlier section's lines.
                    if (!string.IsNullOrEmpty(currentSection) && currentLines.Count > 0)
                    {
                        result[currentSection] = new List<string>(currentLines);
                    }
                    currentSection = trimmed.Trim('[', ']');
                    // currentLines is reused after each section, which is why stored sections get
                    // a copy of the list.
                    currentLines.Clear();
                }
                else if (!string.IsNullOrEmpty(trimmed) && !string.IsNullOrEmpty(currentSection))
                {
                    currentLines.Add(trimmed);
                }
            }

            if (!string.IsNullOrEmpty(currentSection) && currentLines.Count > 0)
            {
                result[currentSection] = new List<string>(currentLines);
            }

            return result;
        }

        /// <summary>
        /// Shortens text to maxLength characters including a three-character ellipsis. For example,
        /// "abcdefghijkl" with maxLength 10 becomes "abcdefg...". Null or empty text returns "".
        /// </summary>
        private string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            if (text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Greedy word wrap by character count that splits only on spaces. For example, "aa bbb
        /// cccc" with a limit of 10 gives "aa bbb" and then "cccc", because 7 + 4 + 1 = 12 exceeds
        /// 10. The check runs before each word is appended, so a word longer than the limit flushes
        /// the current line, which can be empty, and then sits on a line of its own.
        /// </summary>
        private string WrapText(string text, int lineLength)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            var words = text.Split(' ');
            var lines = new List<string>();
            var currentLine = new System.Text.StringBuilder();

            foreach (var word in words)
            {
                // The +1 counts the space appended after the word. The current line already ends
                // with a space from the previous append, and Trim removes it when the line is
                // stored.
                if (currentLine.Length + word.Length + 1 > lineLength)
                {
                    lines.Add(currentLine.ToString().Trim());
                    currentLine.Clear();
                }

                currentLine.Append(word + " ");
            }

            if (currentLine.Length > 0)
            {
                lines.Add(currentLine.ToString().Trim());
            }

            return string.Join("\n", lines);
        }

        #endregion
    }
}

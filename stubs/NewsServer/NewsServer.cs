// Stands in for IonNewsFeed's news API: GET /events?days_back=N from an events file, and GET /static/news_header.jpg.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NewsServer
{
    public class NewsApiServer : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener listener = new HttpListener();
        private readonly string eventsFile;
        private readonly DateTime? now;

        public NewsApiServer(int port, string eventsFile, DateTime? now)
        {
            this.eventsFile = eventsFile;
            this.now = now;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        // NewsServer EVENTS_FILE [--port N] [--now ISO_TIME]
        public static void Main(string[] args)
        {
            var port = 5080;
            DateTime? now = null;
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--now")
                    now = DateTime.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            using (new NewsApiServer(port, args[0], now))
            {
                Console.WriteLine("News API stand-in on http://127.0.0.1:" + port + "/");
                Task.Delay(-1).Wait();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var body = new byte[0];
            try
            {
                int daysBack;
                if (request.Url.AbsolutePath == "/events" && int.TryParse(request.QueryString["days_back"], out daysBack))
                {
                    response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(Events(daysBack));
                }
                else if (request.Url.AbsolutePath == "/static/news_header.jpg")
                {
                    response.ContentType = "image/jpeg";
                    using (var image = typeof(NewsApiServer).Assembly.GetManifestResourceStream("news_header.jpg"))
                    using (var copy = new MemoryStream())
                    {
                        image.CopyTo(copy);
                        body = copy.ToArray();
                    }
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                Console.WriteLine("Error: " + ex.Message);
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + response.StatusCode);
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        // The events of the file whose timestamp falls within the last daysBack days; the file is read at each request.
        private string Events(int daysBack)
        {
            var from = (now ?? DateTime.Now).AddDays(-daysBack);
            var events = JsonNode.Parse(File.ReadAllText(eventsFile))["events"].AsArray()
                .Where(e => DateTime.Parse((string)e["timestamp"], CultureInfo.InvariantCulture) >= from)
                .Select(e => e.DeepClone())
                .ToArray();
            return new JsonObject { ["events"] = new JsonArray(events) }.ToJsonString(JsonOptions);
        }
    }
}

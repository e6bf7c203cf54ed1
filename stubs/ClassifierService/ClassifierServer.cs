// Stand-in for the UniClass classification and matching services: a small working replacement on
// HttpListener. It scores the words of each request against the UniClass table in uniclass.tsv.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClassifierService
{
    public class ClassifierServer : IDisposable
    {
        private static readonly HashSet<string> StopWords = new HashSet<string> { "and", "the", "for", "with", "other" };
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly List<(string[] row, List<string> titleWords)> _table;

        /// <summary>Serves POST {baseAddress}revit/revit-match and POST {baseAddress}match.</summary>
        public ClassifierServer(string baseAddress)
        {
            var tablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uniclass.tsv");
            _table = File.ReadAllLines(tablePath).Skip(1).Select(line => line.Split('\t'))
                .Select(row => (row, Words(row[1]).ToList())).ToList();
            _basePath = new Uri(baseAddress).AbsolutePath;
            _listener.Prefixes.Add(baseAddress);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var route = context.Request.Url.AbsolutePath.Substring(_basePath.Length);
            var nameKey = route == "revit/revit-match" ? "family_name" : route == "match" ? "name" : null;
            int status = 200;
            string body;
            if (nameKey == null || context.Request.HttpMethod != "POST")
            {
                status = 404;
                body = "{\"error\":\"not found\"}";
            }
            else
            {
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = JsonConvert.SerializeObject(Match(JObject.Parse(reader.ReadToEnd()), nameKey));
                    }
                }
                catch (JsonException ex)
                {
                    status = 400;
                    body = JsonConvert.SerializeObject(new { error = ex.Message });
                }
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Each table row scores the share of its title's words found among the request's string
        /// values; rows with a hit are grouped by table (Pr, Ss, EF).
        /// </summary>
        private object Match(JObject request, string nameKey)
        {
            var values = request.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).Select(v => (string)v).ToList();
            var words = new HashSet<string>(values.SelectMany(Words));
            var classMatches = _table
                .Select(m => new { m.row, m.titleWords, hits = m.titleWords.Where(words.Contains).ToList() })
                .Where(m => m.hits.Count > 0)
                .GroupBy(m => m.row[0].Split('_')[0])
                .Select(table =>
                {
                    var matches = table.Select(m =>
                    {
                        var match = new Dictionary<string, object>
                        {
                            ["code"] = m.row[0],
                            ["title"] = m.row[1],
                            ["score"] = Math.Round(100.0 * m.hits.Count / m.titleWords.Count, 1),
                            ["group_name"] = m.row[2],
                        };
                        if (m.row.Length > 3 && m.row[3] != "") match["system"] = m.row[3];
                        return match;
                    }).OrderByDescending(match => (double)match["score"]).ToList();
                    return new
                    {
                        class_code = table.Key,
                        class_confidence = Math.Round((double)matches[0]["score"] / 100, 3),
                        class_reason = "Matched words: " + string.Join(", ", table.SelectMany(m => m.hits).Distinct()),
                        matches,
                    };
                })
                .OrderByDescending(c => c.class_confidence)
                .ToList();
            return new
            {
                family_name = (string)request[nameKey],
                enriched_description = string.Join("; ", values.Where(v => v != "")),
                class_matches = classMatches,
            };
        }

        /// <summary>Lower-case words of three letters or more, stop words dropped, a plural "s" cut.</summary>
        private static IEnumerable<string> Words(string text) =>
            Regex.Matches(text.ToLowerInvariant(), "[a-z]{3,}").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Value.EndsWith("s") && !m.Value.EndsWith("ss") ? m.Value.Substring(0, m.Value.Length - 1) : m.Value)
                .Where(w => !StopWords.Contains(w))
                .Distinct();

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            using (new ClassifierServer(args.Length > 0 ? args[0] : "http://localhost:5080/api/"))
            {
                Console.WriteLine("Classifier stand-in listening; stop it with Ctrl+C.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

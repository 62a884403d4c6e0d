// A small working replacement for the Deltek REST API, which is not on these machines. It serves
// the routes the connector calls, under http://127.0.0.1:PORT/api, from a JSON data file: sign-in
// and its tokens, login cultures, records filtered and paged, custom field metadata, dropdown
// values and code tables.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace DeltekApi
{
    public class DeltekApiServer : IDisposable
    {
        private static readonly string[] RECORD_ROUTES = { "employee", "contact", "firm", "project" };

        /// <summary>
        /// The key each entity's field list is answered under on its metadata route.
        /// </summary>
        private static readonly Dictionary<string, string> METADATA_KEYS = new Dictionary<string, string>
        {
            { "employee", "EM" },
            { "contact", "Contacts" },
            { "firm", "Clendor" },
            { "project", "PR" }
        };

        private readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Tokens are only ever added. An issued access token stays accepted until the server
        /// stops, and expires_in is only echoed from the data file. This is unlike the OAuth access
        /// tokens of the real API, which stop being accepted once they expire.
        /// </summary>
        private readonly HashSet<string> _access_tokens = new HashSet<string>();
        private readonly HashSet<string> _refresh_tokens = new HashSet<string>();
        private Task _loop;

        public DeltekApiServer(JObject data, int port)
        {
            _data = data;
            BaseUrl = $"http://127.0.0.1:{port}/api";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Dates are kept as text, so records are answered as the file holds them.
        /// </summary>
        public static JObject LoadData(string path)
        {
            using (var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        public void Start()
        {
            _listener.Start();
            _loop = Task.Run(Serve);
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
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                int status;
                string body;
                try
                {
                    (status, body) = Route(context.Request);
                }
                catch (Exception e)
                {
                    (status, body) = (500, e.Message);
                }

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, string) Route(HttpListenerRequest request)
        {
            var parts = request.Url.AbsolutePath.Substring("/api/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            var route = parts[0].ToLowerInvariant();

            if (request.HttpMethod == "POST" && route == "token" && parts.Length == 1)
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    return SignIn(HttpUtility.ParseQueryString(reader.ReadToEnd()));
                }
            }

            if (request.HttpMethod != "GET")
            {
                return (404, $"No route for {request.HttpMethod} {request.Url.AbsolutePath}");
            }

            if (route == "loginconfig" && parts.Length == 2)
            {
                if (parts[1] != _data["credentials"]?["database"]?.ToString())
                {
                    return (404, $"Unknown database [{parts[1]}]");
                }
                return (200, new JObject { ["Languages"] = _data["languages"] }.ToString(Formatting.None));
            }

            var authorization = request.Headers["Authorization"] ?? string.Empty;
            if (!authorization.StartsWith("Bearer ") || !_access_tokens.Contains(authorization.Substring("Bearer ".Length)))
            {
                return (401, "A bearer token issued by this server is required.");
            }

            if (parts.Length == 1 && RECORD_ROUTES.Contains(route))
            {
                return Records((JArray)_data[route], request.QueryString);
            }

            if (route == "metadata" && parts.Length == 2 && METADATA_KEYS.TryGetValue(parts[1], out var key))
            {
                var fields = new JObject { ["Fields"] = _data["fields"][parts[1]] };
                return (200, new JObject { [key] = fields }.ToString(Formatting.None));
            }

            if (route == "customfields" && parts.Length == 4 && parts[2] == "dropdownValues")
            {
                return List(_data["dropdownValues"]?[parts[1]]?[parts[3]], $"No dropdown [{parts[3]}] for {parts[1]}");
            }

            if (route == "codetable" && parts.Length == 2)
            {
                return List(_data["codeTables"]?[parts[1]], $"No code table [{parts[1]}]");
            }

            return (404, $"No route for {request.HttpMethod} {request.Url.AbsolutePath}");
        }

        /// <summary>
        /// A password sign-in must match every credential in the data file; a refresh must bring
        /// a refresh token this server issued. Either way new tokens are issued.
        /// </summary>
        private (int, string) SignIn(NameValueCollection form)
        {
            switch (form["grant_type"])
            {
                case "password":
                    foreach (var credential in ((JObject)_data["credentials"]).Properties())
                    {
                        if (form[credential.Name] != credential.Value.ToString())
                        {
                            return (400, $"Sign-in refused: the {credential.Name} given is not valid.");
                        }
                    }
                    break;
                case "refresh_token":
                    if (!_refresh_tokens.Contains(form["refresh_token"] ?? string.Empty))
                    {
                        return (400, "Sign-in refused: the refresh token was not issued by this server.");
                    }
                    break;
                default:
                    return (400, $"Sign-in refused: grant_type [{form["grant_type"]}] is not supported.");
            }

            var access_token = Guid.NewGuid().ToString("N");
            var refresh_token = Guid.NewGuid().ToString("N");
            _access_tokens.Add(access_token);
            _refresh_tokens.Add(refresh_token);

            var answer = new JObject
            {
                ["access_token"] = access_token,
                ["refresh_token"] = refresh_token,
                ["expires_in"] = _data["expires_in"]
            };
            return (200, answer.ToString(Formatting.None));
        }

        /// <summary>
        /// Keeps the records that pass every filterHash clause, then answers the page asked for.
        /// </summary>
        private (int, string) Records(JArray records, NameValueCollection query)
        {
            IEnumerable<JToken> kept = records;
            for (var i = 0; query[$"filterHash[{i}][name]"] != null; i++)
            {
                var name = query[$"filterHash[{i}][name]"];
                var opp = query[$"filterHash[{i}][opp]"];
                var value = query[$"filterHash[{i}][value]"] ?? string.Empty;
                kept = kept.Where(r => Matches(((JObject)r).GetValue(name, StringComparison.OrdinalIgnoreCase), opp, value)).ToList();
            }

            var page = int.TryParse(query["Page"], out var page_num) ? page_num : 1;
            var page_size = int.TryParse(query["PageSize"], out var size) ? size : 100;
            return (200, new JArray(kept.Skip((page - 1) * page_size).Take(page_size)).ToString(Formatting.None));
        }

        /// <summary>
        /// No operator or "=" is equal text, ignoring case; ">" is a later date.
        /// </summary>
        private static bool Matches(JToken field, string opp, string value)
        {
            if (field == null || field.Type == JTokenType.Null) { return false; }

            switch (opp)
            {
                case null:
                case "":
                case "=":
                    return string.Equals(field.ToString(), value, StringComparison.OrdinalIgnoreCase);
                case ">":
                    return DateTime.TryParse(field.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var field_date)
                        && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value_date)
                        && field_date > value_date;
                default:
                    throw new ArgumentException($"Filter operator [{opp}] is not supported.");
            }
        }

        private static (int, string) List(JToken list, string missing)
            => list == null ? (404, missing) : (200, list.ToString(Formatting.None));

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
            _loop?.Wait(TimeSpan.FromSeconds(5));
        }
    }
}

/*
 * Wraps the Deltek REST API for the connector: it signs in for a bearer token, keeps it current,
 * and reads metadata, dropdown values, code tables and paged record lists. Each data read goes
 * through GetData_Raw, which runs CheckToken before the GET unless told to skip it; only the
 * culture listing skips it. CheckToken renews the token 30 seconds before the stored expiry,
 * trying the stored refresh token first and a password sign-in second. One HttpClient is created
 * lazily and shared by the sign-in and data calls until Dispose, and every request blocks on its
 * task with .Result. Dropdown values are cached per entity route and field for the life of the
 * instance.
 */
using Contracts.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using static ConnectorDeltek.MappingHelper;

namespace ConnectorDeltek
{
    public class APIService : IDisposable
    {
        /// <summary>
        /// Records per page asked for by GetPagedData; it is sent as the PageSize query parameter.
        /// </summary>
        private const int PAGE_SIZE = 1000;
        /// <summary>
        /// JSON key of a metadata field's system name; it is used both to skip entries and to fill
        /// SystemName.
        /// </summary>
        private const string FIELD_NAME = "FieldName";

        private readonly AuthDetails _auth_details;
        private readonly Uri _base_url;
        /// <summary>
        /// Keyed by (plural route type, field name) and filled by GetDropdownValues. Nothing here
        /// clears it, so values fetched once are reused until a new instance is made.
        /// </summary>
        private readonly Dictionary<(string, string), List<DropdownValue>> _dropdown_values;
        private readonly ILogger _logger;

        /// <summary>
        /// Starts at DateTime.MinValue so the first CheckToken always signs in; it only changes
        /// when expires_in parses as an integer.
        /// </summary>
        private DateTime _expiry_time;
        /// <summary>
        /// Holds the refresh token from the last successful sign-in; while it is null or blank,
        /// CheckToken goes straight to a password sign-in.
        /// </summary>
        private string _refresh_token;
        private string _token;
        /// <summary>
        /// Created on first use by SetupHttpClient and released by Dispose.
        /// </summary>
        private HttpClient _client;

        public APIService(AuthDetails auth_details, Uri base_url, ILogger logger)
        {
            _auth_details  = auth_details;
            _expiry_time   = DateTime.MinValue;
            _logger        = logger;
            _base_url      = base_url;
            _dropdown_values = new Dictionary<(string, string), List<DropdownValue>>();
        }

        /// <summary>
        /// Makes sure _token stays valid for at least 30 more seconds. Example: with expiry at
        /// 12:00:00 and now 11:59:40, the check value 12:00:10 is past the expiry, so a new token
        /// is fetched; at 11:59:20 the check value 11:59:50 is earlier, so it returns at once.
        /// </summary>
        public void CheckToken()
        {
            var url = $"{_base_url}/token";

            if (DateTime.Now.AddSeconds(30) <= _expiry_time)
            {
                return;  // Token is not yet expired
            }

            _logger.LogMessage("Getting new token", LogLevel.Info);

            // Decided once before the try, so the catch filter sees the same value; a failed
            // password sign-in is not caught and so is never retried.
            var refresh = !string.IsNullOrWhiteSpace(_refresh_token);
            try
            {
                // A refresh is tried only when an earlier sign-in stored a refresh token; if it
                // fails for any reason, a fresh password sign-in follows. An error from a
                // password sign-in reaches the caller.
                GetToken(url, refresh);
            }
            catch (Exception e) when (refresh)
            {
                _logger.LogMessage($"Error refreshing token: {e.Message}, attempting to generate a new one.", LogLevel.Info);

                GetToken(url, false);
            }
        }

        /// <summary>
        /// Posts a form-encoded sign-in to the token url and stores the access token, refresh token
        /// and expiry on success. A refresh still sends username and password alongside the refresh
        /// token, and a password sign-in sends an empty refresh_token field. Any non-success status
        /// throws with the status, reason and, when there is a body, the server's message.
        /// </summary>
        private void GetToken(string url, bool refresh)
        {
            SetupHttpClient();

            // Construct request body

            var body = new Dictionary<string, string>()
            {
                { "Username", _auth_details.Username},
                { "Password", _auth_details.Password },
                { "grant_type", refresh ? "refresh_token" : "password"},
                { "Integrated", "N"},
                { "database", _auth_details.Database},
                { "Client_Id", _auth_details.ClientId },
                { "client_secret", _auth_details.ClientSecret },
                { "refresh_token", refresh ? _refresh_token : string.Empty },
            };

            // culture is added only when configured, so otherwise the form carries no culture key
            // at all.
            if (!string.IsNullOrWhiteSpace(_auth_details.Culture))
            {
                body.Add("culture", _auth_details.Culture);
            }

            var content = new FormUrlEncodedContent(body);
            // .Result blocks the calling thread until the reply arrives.
            var response = _client.PostAsync(url, content).Result;

            if (response == null)
            {
                throw new Exception("Unable to get access token. Null response returned from Deltek Server.");
            }

            if (!response.IsSuccessStatusCode)
            {
                var response_error_msg = $"Unable to get access token. Error returned from Deltek Server. {(int)response.StatusCode} - {response.ReasonPhrase}";
                if (response.Content == null)
                {
                    throw new Exception(response_error_msg);
                }

                var error = GetFormattedErrorMessage(response_error_msg, response);
                throw new Exception(error);
            }

            var raw_response = response.Content.ReadAsStringAsync().Result;
            var response_body = JObject.Parse(raw_response);

            // Both tokens are stored before expires_in is read, so they update even when the
            // expiry cannot be parsed.
            _refresh_token = response_body["refresh_token"].ToString();
            _token = response_body["access_token"].ToString();

            // If expires_in is not an integer, _expiry_time keeps its old value; when that value
            // has already passed, the next CheckToken signs in again.
            if (!int.TryParse(response_body["expires_in"].ToString(), out int seconds))
            {
                _logger.LogMessage("Unable to determine expiry time of auth token", LogLevel.Warn);
            }
            else _expiry_time = DateTime.Now.AddSeconds(seconds);
        }

        /// <summary>
        /// Appends the server's reply to error_msg: for an HTML page only the text of the first
        /// title element, with &lt;br&gt; turned into spaces, and otherwise the whole body.
        /// Example: a body with &lt;title&gt;Bad&lt;br&gt;Login&lt;/title&gt; gives "msg: Bad
        /// Login". Any failure while reading or slicing the body returns error_msg unchanged.
        /// </summary>
        private string GetFormattedErrorMessage(string error_msg, HttpResponseMessage response)
        {
            if (response.Content == null) { return error_msg; }

            try
            {
                var content = response.Content.ReadAsStringAsync().Result;
                if (!content.Contains("<title>"))
                {
                    return $"{error_msg}: {content}";
                }

                // Adding 7, the length of the opening title tag, makes the slice start at the
                // title text.
                var title_start_index = content.IndexOf("<title>", StringComparison.Ordinal) + 7;
                var title_end_index = content.IndexOf("</title>", StringComparison.Ordinal);

                var title = content.Substring(title_start_index, title_end_index - title_start_index);
                return $"{error_msg}: {title.Replace("<br>", " ")}";
            }
            catch
            {
                return error_msg;
            }
        }

        /// <summary>
        /// Maps an entity type to its metadata route and to the top-level key under which that
        /// route's reply holds its Fields list.
        /// </summary>
        private (string, string) GetCustomFieldRouteInfo(DeltekEntityType type)
        {
            switch (type)
            {
                case DeltekEntityType.Employee:
                    return ("/metadata/employee", "EM");
                case DeltekEntityType.Contact:
                    return ("/metadata/contact", "Contacts");
                case DeltekEntityType.Company:
                    return ("/metadata/firm", "Clendor");
                case DeltekEntityType.Project:
                    return ("/metadata/project", "PR");
                default:
                    throw new Exception("Invalid entity type for custom field resolution.");
            }
        }

        /// <summary>
        /// Reads the entity's metadata and keeps only entries flagged CustomField whose FieldType
        /// names a FieldType member (case ignored) and whose FieldName exists and does not start
        /// with desc_. A missing section or Fields list gives an empty list.
        /// </summary>
        public List<CustomFieldItem> GetCustomFields(DeltekEntityType type)
        {
            var custom_fields = new List<CustomFieldItem>();
            var route_info = GetCustomFieldRouteInfo(type);

            var raw_response = GetData_Raw(route_info.Item1);
            var response = JObject.Parse(raw_response);

            var fields = response[route_info.Item2]?["Fields"];
            if (fields == null) { return custom_fields; }

            foreach (var item in fields)
            {
                var is_custom = item["CustomField"]?.Value<bool>() ?? false;
                if (!is_custom) { continue; }

                var type_str = (item["FieldType"]?.ToString()) ?? string.Empty;
                if (!Enum.TryParse<FieldType>(type_str, true, out var field_type))
                {
                    continue;
                }

                if (item[FIELD_NAME] == null || item[FIELD_NAME].ToString().StartsWith("desc_")) { continue; }

                // A dropdown not limited to its list accepts free text, so it is offered as a
                // String instead. The cast needs LimitToList to be present on dropdown entries.
                if (field_type == FieldType.Dropdown && !(bool)item["LimitToList"])
                {
                    field_type = FieldType.String;
                }

                custom_fields.Add(new CustomFieldItem
                {
                    DisplayName = item["Caption"]?.ToString(),
                    SystemName = item[FIELD_NAME]?.ToString(),
                    Type = field_type
                });
            }

            return custom_fields;
        }

        /// <summary>
        /// Maps the entity to its plural route, then returns the cached list or fetches
        /// /customFields/{route}/dropdownValues/{field} once and caches the result. Example:
        /// Company with field F is stored under ("firms", F).
        /// </summary>
        public List<DropdownValue> GetDropdownValues(DeltekEntityType entity_type, string field_name)
        {
            string route_type;
            switch (entity_type)
            {
                case DeltekEntityType.Employee:
                    route_type = "employees";
                    break;
                case DeltekEntityType.Contact:
                    route_type = "contacts";
                    break;
                case DeltekEntityType.Company:
                    route_type = "firms";
                    break;
                case DeltekEntityType.Project:
                    route_type = "projects";
                    break;
                default:
                    throw new Exception($"Invalid entity type [{entity_type}] for drop down value resolution.");
            }

            if (_dropdown_values.TryGetValue((route_type, field_name), out var res)) { return res; }

            var route = $"/customFields/{route_type}/dropdownValues/{field_name}";
            // Only the typed values are kept; the raw tokens that GetData pairs with them are
            // dropped.
            res = GetData<DropdownValue>(route).Select(x => x.Item1).ToList();
            _dropdown_values.Add((route_type, field_name), res);

            return res;
        }

        /// <summary>
        /// Builds a code-to-description map and skips entries missing either value. Any error,
        /// including a failed request, unparsable JSON or a repeated code (Add throws on a
        /// duplicate key), is logged as a warning and yields an empty map instead of reaching the
        /// caller.
        /// </summary>
        public Dictionary<string, string> GetCodeTableValues(string table_name) {
            try {
                var raw_response = GetData_Raw($"/codeTable/{table_name}");
                var response = JToken.Parse(raw_response);

                var res = new Dictionary<string, string>();
                foreach (var item in response)
                {
                    var code = item["Code"]?.ToString();
                    var desc = item["Description"]?.ToString();

                    if (code == null || desc == null) { continue; }

                    res.Add(code, desc);
                }

                return res;
            }
            catch
            {
                _logger.LogMessage($"No code table values found for [{table_name}] - Skipping.", LogLevel.Warn);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Adds Page and PageSize to the endpoint, joining with &amp; when it already has a query
        /// string. Example: "/project?x=1" with page 2 becomes
        /// "/project?x=1&amp;Page=2&amp;PageSize=1000". The caller chooses the page numbers and
        /// decides when to stop.
        /// </summary>
        public List<(T, JToken)> GetPagedData<T>(string endpoint, int page_num)
        {
            var sep = endpoint.Contains("?") ? "&" : "?";
            var route = $"{endpoint}{sep}Page={page_num}&PageSize={PAGE_SIZE}";
            return GetData<T>(route);
        }

        /// <summary>
        /// Enumerates the child tokens of the parsed reply and pairs each token's typed copy with
        /// the token itself, so callers can still read keys the type does not declare.
        /// </summary>
        private List<(T, JToken)> GetData<T>(string endpoint)
        {
            var raw_response = GetData_Raw(endpoint);
            var response = JToken.Parse(raw_response);
            return response.Select(token => (token.ToObject<T>(), token)).ToList();
        }

        /// <summary>
        /// Sends an authorized GET to the base url plus endpoint and returns the body text. A
        /// non-success status throws with the url, status code, reason and, when readable, the
        /// body. With skip_token_check the header carries whatever _token holds, which may be
        /// nothing yet.
        /// </summary>
        private string GetData_Raw(string endpoint, bool skip_token_check = false)
        {
            if (!skip_token_check) { CheckToken(); }

            SetupHttpClient();

            // A new request message is built for each call, because an HttpRequestMessage cannot
            // be sent twice.
            var msg = new HttpRequestMessage(HttpMethod.Get, $"{_base_url}{endpoint}");
            msg.Headers.Add("Authorization", $"Bearer {_token}");

            // using disposes the response once the body has been read or the error built.
            using (var response = _client.SendAsync(msg).Result)
            {
                if (response.IsSuccessStatusCode)
                {
                    return response.Content.ReadAsStringAsync().Result;
                }

                var error_msg = $"Error getting data from [{_base_url}{endpoint}]: {(int)response.StatusCode} - {response.ReasonPhrase}";
                if (response.Content == null)
                {
                    throw new Exception(error_msg);
                }

                try
                {
                    error_msg += $": {response.Content.ReadAsStringAsync().Result}";
                }
                catch {/* ignore, the error_msg in content could not be parsed for some reason */}

                throw new Exception(error_msg);
            }
        }

        /// <summary>
        /// Sign-in and data calls both run this first, so _client is set before any request.
        /// </summary>
        private void SetupHttpClient()
        {
            if (_client == null)
            {
                _client = new HttpClient();
            }
        }

        /// <summary>
        /// Logs the configured culture at Debug level. When none is set, it reads the database's
        /// login configuration and logs each culture in its Languages list instead.
        /// </summary>
        public void LogConfiguredCultures()
        {
            if (!string.IsNullOrWhiteSpace(_auth_details.Culture))
            {
                _logger.LogMessage($"Culture selected: {_auth_details.Culture}", LogLevel.Debug);
                return;
            }

            // The token check is skipped, so this request goes out without signing in first.
            var raw_response = GetData_Raw($"/LoginConfig/{_auth_details.Database}", true);
            var response = JObject.Parse(raw_response);

            var languages = response["Languages"]?.Select(x => x["Culture"].ToString());
            if (languages == null || !languages.Any()) { return; }

            foreach (var item in languages)
            {
                _logger.LogMessage($"Available culture: {item}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// After this, SetupHttpClient finds _client non-null and does not replace it, so the
        /// instance cannot make further requests.
        /// </summary>
        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}

/*
 * Wraps the agent's HTTP calls to the cloud service: login, URL and file checks, allow and block
 * lists, feature switches, version lookup, heartbeat, token renewal, socket address lookup and
 * classification of events by a language model. One RestClient, built in the constructor with a
 * bearer header, serves every call except PostLogin, which uses its own client carrying Basic
 * credentials. SetToken rebuilds that shared client whenever the token changes. Each method builds
 * a RestRequest, sends it, and deserializes the JSON body into a model type or one of the nested
 * classes here. Failures are logged through Logger in most paths and come back as null, an empty
 * string, false or nothing rather than as an exception; only PostLogin shows a message box.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelmeNix.Models;
using SelmeNix.Utils;

namespace SelmeNix.Services
{
    public class ApiService
    {
        /// <summary>
        /// Client used by every call except PostLogin. The bearer token is fixed into it as a
        /// default header, so changing the token means building a new client, which SetToken does.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Token last passed to the constructor or to SetToken; it is used only to build the
        /// Authorization header.
        /// </summary>
        private string token = "";

        /// <summary>
        /// The cloud service's address: APP_API_URL, as the uninstaller names it, else the default.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("APP_API_URL") ?? "https://api.vendor.example";

        /// <summary>
        /// Shape of one entry in the whitelist/display reply. Newtonsoft matches property names to
        /// JSON keys without regard to case, so Text_Data binds a text_data key.
        /// </summary>
        public class WhitelistItem
        {
            public string Text_Data { get; set; }
            public string Type { get; set; }
            public string EventId { get; set; }
        }

        /// <summary>
        /// Same shape as WhitelistItem, filled from the blacklist/display reply.
        /// </summary>
        public class BlacklistItem
        {
            public string Text_Data { get; set; }
            public string Type { get; set; }
            public string EventId { get; set; }
        }

        /// <summary>
        /// One feature row for a machine. GetFeatureStatusesAsync reads only Feature_Name and
        /// Field1, and Field1 holds the switch value, such as "on".
        /// </summary>
        public class FeatureItem
        {
            public int ID { get; set; }
            public string Pc_Id { get; set; }
            public string Feature_Name { get; set; }
            public string Field1 { get; set; }
            public string Field2 { get; set; }
            public string Field3 { get; set; }
            public string Created_At { get; set; }
        }

        /// <summary>
        /// Company-wide feature row from saas/get-feature; unlike FeatureItem it has no machine id,
        /// row id or timestamp.
        /// </summary>
        public class CompanyFeatureItem
        {
            public string Feature_Name { get; set; }
            public string Field1 { get; set; }
            public string Field2 { get; set; }
            public string Field3 { get; set; }
        }

        /// <summary>
        /// Body of a successful re-authen reply; ReAuthen returns only Access_Token from it.
        /// </summary>
        public class NewToken
        {
            public string? UserName { get; set; }
            public string? Access_Token { get; set; }
            public string? Company_Name { get; set; }
            public string? Token_Type { get; set; }
        }

        /// <summary>
        /// Parsed from the JSON text nested inside the llm reply. The lower-case names match the
        /// keys that the system message in PostLLM asks the model to return.
        /// </summary>
        public class LLMResponse
        {
            public string? pcInfo { get; set; }
            public string classification { get; set; }
            public string? mitre_technique { get; set; }
            public string? severity { get; set; }
        }

        /// <summary>
        /// Reply of socket/get-client-tokens; GetWebSocketUrl hands back only Url and ignores the
        /// other two fields.
        /// </summary>
        public class WebSocketUrl
        {
            public string BaseUrl { get; set; }
            public string Token { get; set; }
            public string Url { get; set; }
        }

        // Constructor: Creates and configures the RestClient once
        public ApiService(string _token)
        {
            token = _token;
            _client = new RestClient(BaseUrl);
            // Every request sent through _client carries "Bearer " plus the token. An empty token
            // still produces the header, with nothing after the prefix.
            _client.AddDefaultHeader("Authorization", "Bearer " + token);
        }

        // To set a new token later and update the client's default headers:
        public void SetToken(string _token)
        {
            token = _token;
            // If you ever need to reconfigure the client, dispose and rebuild it.
            _client.Dispose();
            // BaseUrl is read again here, so the new client picks up the current value of
            // APP_API_URL.
            _client = new RestClient(BaseUrl);
            _client.AddDefaultHeader("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Returns the access token on success and "" on any failure. A failed status, or a body
        /// that deserializes to null, also shows a message box; an exception is only logged.
        /// </summary>
        public async Task<string> PostLogin(string username, string password)
        {
            try
            {
                // Uses a separate client without the bearer header, so login works before any
                // token exists. It is disposed when the call ends.
                using var client = new RestClient(BaseUrl);
                var request = new RestRequest("login", Method.Post);

                // Prepare Basic Auth header
                string encoded = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes($"{username}:{password}")
                );
                // Basic auth sends base64 of "user:password". For user "a" and password "b", the
                // bytes of "a:b" encode to "YTpi", so the header is "Basic YTpi".
                request.AddHeader("Authorization", "Basic " + encoded);

                RestResponse response = await client.ExecuteAsync(request);

                // Check for failure
                if (!response.IsSuccessful)
                {
                    MessageBox.Show($"Login failed: {response.Content}");
                    Logger.Log($"Function: ApiService.PostLogin - Error: {response.StatusCode} - {response.Content}");
                    return "";
                }

                // Deserialize and return token/content
                var postLoginDto = JsonConvert.DeserializeObject<PostLoginDto>(response.Content);
                // DeserializeObject returns null for an empty body or a literal null. Invalid JSON
                // throws instead, and that case ends in the catch below.
                if (postLoginDto == null)
                {
                    MessageBox.Show("Login failed: Token can't be null.");
                    Logger.Log("Function: ApiService.PostLogin - Error: Response parsing failed.");
                    return "";
                }
                // If the reply lacks an access_token key, this is null rather than "", so callers
                // can get either value when no token arrives.
                return postLoginDto.access_token;
            }
            catch (Exception e)
            {
                // Network and parse exceptions land here, and unlike the two failure paths above,
                // no message box is shown.
                Logger.Log($"Function: ApiService.PostLogin - Error: {e}");
                return "";
            }
        }

        /// <summary>
        /// Asks the service to rate a URL. Every value is escaped into the query string, and
        /// jsonInput is first serialized to JSON, so the whole payload travels in the URL. Returns
        /// null on a failed status or an exception.
        /// </summary>
        public async Task<UrlCheckDto> GetAiPhishing(string authKey, string url, string companyName, object jsonInput)
        {
            try
            {
                string encodedAuthKey = Uri.EscapeDataString(authKey);
                string encodedUrl = Uri.EscapeDataString(url);
                string encodedCompanyName = Uri.EscapeDataString(companyName);
                // For example, an input of new { a = 1 } serializes to {"a":1} and escapes to
                // %7B%22a%22%3A1%7D.
                string encodedJsonInput = Uri.EscapeDataString(JsonConvert.SerializeObject(jsonInput));

                var request = new RestRequest(
                    $"url/?auth_key={encodedAuthKey}&url={encodedUrl}&company_name={encodedCompanyName}&json_data={encodedJsonInput}",
                    Method.Get
                );

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: GetAiPhishing - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                // Can still be null when the body is empty.
                var result = JsonConvert.DeserializeObject<UrlCheckDto>(response.Content);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log("Function: GetAiPhishing - Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure, including a missing or unreadable file; an exception is
        /// logged.
        /// </summary>
        public async Task<ExeCheckDto> PostVirusCheck(string filePath, object jsonData)
        {
            try
            {
                var request = new RestRequest("virus-check", Method.Post);

                // The file is sent as a part named "file", and the serialized jsonData goes with
                // it as the json_data body parameter.
                request.AddFile("file", filePath);
                string jsonDataStr = JsonConvert.SerializeObject(jsonData);
                request.AddParameter("json_data", jsonDataStr, ParameterType.RequestBody);

                RestResponse response = await _client.ExecuteAsync(request);
                // A failed status returns null without a log entry; only exceptions are written to
                // the log.
                if (!response.IsSuccessful)
                {
                    return null;
                }

                var result = JsonConvert.DeserializeObject<ExeCheckDto>(response.Content);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.PostVirusCheck - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Sends the same virus-check request as PostVirusCheck, but from contents already held in
        /// memory. fileName is only the name reported for those bytes, so no path is opened here.
        /// Returns null on a failed status or an exception.
        /// </summary>
        public async Task<ExeCheckDto> PostVirusCheck_LockedFile(string fileName, byte[] fileContent, object jsonData)
        {
            try
            {
                var request = new RestRequest("virus-check", Method.Post);

                // Attach the file by its raw bytes:
                request.AddFile("file", fileContent, fileName, "application/octet-stream");

                // Attach the JSON as a body parameter:
                string jsonDataStr = JsonConvert.SerializeObject(jsonData);
                request.AddParameter("json_data", jsonDataStr, ParameterType.RequestBody);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    return null;
                }

                var result = JsonConvert.DeserializeObject<ExeCheckDto>(response.Content);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.PostVirusCheck_LockedFile - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Looks a file up by its SHA-256 text. The hash goes into the query as given, without the
        /// escaping the other query builders here apply, and jsonData goes in the body. Returns
        /// null on any failure.
        /// </summary>
        public async Task<DownloadCheckDto> PostVirusSha256(string sha256, object jsonData)
        {
            try
            {
                var request = new RestRequest($"sha256?sha256={sha256}", Method.Post);

                // Attach the JSON as a body parameter:
                string jsonDataStr = JsonConvert.SerializeObject(jsonData);
                request.AddParameter("json_data", jsonDataStr, ParameterType.RequestBody);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    return null;
                }

                var result = JsonConvert.DeserializeObject<DownloadCheckDto>(response.Content);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.PostVirusSha256 - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Fetches up to topN whitelist entries of the given type. Returns null on a failed status
        /// or an exception, and otherwise the list parsed from the body.
        /// </summary>
        public async Task<List<WhitelistItem>> GetWhitelistDataAsync(string whiteListType, int topN, string appType)
        {
            try
            {
                string encodedWhiteListType = Uri.EscapeDataString(whiteListType);
                string encodedTopN = Uri.EscapeDataString(topN.ToString());
                string encodedAppType= Uri.EscapeDataString(appType);
                // The path holds a fixed app_type=application and then the caller's appType as a
                // second app_type parameter.
                var request = new RestRequest(
                    $"whitelist/display?app_type=application&white_list_type={encodedWhiteListType}&top_n={encodedTopN}&app_type={encodedAppType}",
                    Method.Get
                );

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.GetWhitelistDataAsync - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                var result = JsonConvert.DeserializeObject<List<WhitelistItem>>(response.Content);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.GetWhitelistDataAsync - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Works like GetWhitelistDataAsync against blacklist/display. The type is still sent in a
        /// parameter named white_list_type.
        /// </summary>
        public async Task<List<BlacklistItem>> GetBlacklistDataAsync(string blackListType, int topN, string appType)
        {
            try
            {
                string encodedBlackListType = Uri.EscapeDataString(blackListType);
                string encodedTopN = Uri.EscapeDataString(topN.ToString());
                string encodedAppType = Uri.EscapeDataString(appType);

                var request = new RestRequest(
                    $"blacklist/display?app_type=application&white_list_type={encodedBlackListType}&top_n={encodedTopN}&app_type={encodedAppType}",
                    Method.Get
                );

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.GetBlacklistDataAsync - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                var result = JsonConvert.DeserializeObject<List<BlacklistItem>>(response.Content);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.GetBlacklistDataAsync - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// On success, returns four entries in the fixed order end-point, execute-file, anti-virus,
        /// llm-behavior. Each takes Field1 from the server's row of the same name, or stays "on"
        /// when no such row exists. Returns null on a failed status or an exception.
        /// </summary>
        public async Task<List<FeatureItem>> GetFeatureStatusesAsync(string appType, string pc_id)
        {
            try
            {
                string encodedAppType = Uri.EscapeDataString(appType);
                string encodedPcId = Uri.EscapeDataString(pc_id);
                var request = new RestRequest($"agent/get-feature?app_type={encodedAppType}&pc_id={encodedPcId}", Method.Get);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.GetFeatureStatusesAsync - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                // 1) if server return [], answer as 4 default On
                if (response.Content != "[]")
                {
                    var result_str = response.Content;
                    // An empty body is treated as an empty list, which leaves all four entries at
                    // their "on" default.
                    if (string.IsNullOrEmpty(result_str))
                    {
                        result_str = "[]";
                    }

                    // 2) Deserialize the API response safely
                    var fetched_features = JsonConvert.DeserializeObject<List<FeatureItem>>(result_str);

                    // 3) Prepare the fixed list of 4 feature entries
                    var list_features = new List<FeatureItem>();

                    // -- end-point
                    var ep = new FeatureItem { Feature_Name = "end-point", Field1 = "on" };
                    // Each later match overwrites Field1, so when the server sends a name twice,
                    // the last row wins; names outside the four are dropped. Example: rows
                    // anti-virus=off and end-point=off give end-point off, execute-file on,
                    // anti-virus off, llm-behavior on.
                    foreach (var feat in fetched_features)
                    {
                        if (feat.Feature_Name == ep.Feature_Name)
                        {
                            ep.Field1 = feat.Field1;
                        }
                    }
                    list_features.Add(ep);

                    // -- execute-file
                    var ef = new FeatureItem { Feature_Name = "execute-file", Field1 = "on" };
                    foreach (var feat in fetched_features)
                    {
                        if (feat.Feature_Name == ef.Feature_Name)
                        {
                            ef.Field1 = feat.Field1;
                        }
                    }
                    list_features.Add(ef);

                    // -- anti-virus
                    var av = new FeatureItem { Feature_Name = "anti-virus", Field1 = "on" };
                    foreach (var feat in fetched_features)
                    {
                        if (feat.Feature_Name == av.Feature_Name)
                        {
                            av.Field1 = feat.Field1;
                        }
                    }
                    list_features.Add(av);

                    // -- llm-behavior
                    var lb = new FeatureItem { Feature_Name = "llm-behavior", Field1 = "on" };
                    foreach (var feat in fetched_features)
                    {
                        if (feat.Feature_Name == lb.Feature_Name)
                        {
                            lb.Field1 = feat.Field1;
                        }
                    }
                    list_features.Add(lb);

                    // 4) Return the complete list
                    return list_features;
                }
                else
                {
                    // A body that is exactly "[]" builds the same four "on" entries without
                    // parsing anything.
                    var default_features = new List<FeatureItem>();
                    var ep = new FeatureItem { Feature_Name = "end-point", Field1 = "on" };
                    default_features.Add(ep);

                    var ef = new FeatureItem { Feature_Name = "execute-file", Field1 = "on" };
                    default_features.Add(ef);

                    var av = new FeatureItem { Feature_Name = "anti-virus", Field1 = "on" };
                    default_features.Add(av);

                    var lb = new FeatureItem { Feature_Name = "llm-behavior", Field1 = "on" };
                    default_features.Add(lb);

                    return default_features;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.GetFeatureStatusesAsync - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// The four values go as one form body, which RestSharp encodes. Errors are logged, and
        /// callers get no success signal.
        /// </summary>
        public async Task SetFeatureStatusesAsync(string appType, string pc_id, string feature, string onoff)
        {
            try
            {
                var request = new RestRequest("agent/set-feature", Method.Post);

                // The switch value travels as field1, matching the Field1 that
                // GetFeatureStatusesAsync reads back.
                request.AddParameter("pc_id", pc_id, ParameterType.GetOrPost);
                request.AddParameter("feature", feature, ParameterType.GetOrPost);
                request.AddParameter("field1", onoff, ParameterType.GetOrPost);
                request.AddParameter("app_type", appType, ParameterType.GetOrPost);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.SetFeatureStatusesAsync - Error: {response.StatusCode} - {response.Content}");
                    return;
                }

                var result = JsonConvert.DeserializeObject<ExeCheckDto>(response.Content);
                return;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.SetFeatureStatusesAsync - Error: {ex}");
            }
        }

        /// <summary>
        /// Reads the newest agent version. The reply carries the version info as a JSON string
        /// inside a version field, so the body is deserialized twice. Returns null on a failed
        /// status or an exception.
        /// </summary>
        public async Task<AgentVersionInfoDto> GetLatestVersionInfoAsync(string appType)
        {
            try
            {
                string encodedAppType = Uri.EscapeDataString(appType);
                var request = new RestRequest($"agent/get-version", Method.Get);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: GetLatestVersionInfoAsync - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                var dto_wrap = JsonConvert.DeserializeObject<AgentVersionInfoDto_Wrap>(response.Content);
                // Example: for a body of {"version":"{\"x\":1}"}, dto_wrap.version is the text
                // {"x":1}, and that text is parsed into AgentVersionInfoDto.
                var result = JsonConvert.DeserializeObject<AgentVersionInfoDto>(dto_wrap.version);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log("Function: GetLatestVersionInfoAsync - Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reports this machine to the service, sending its id and its serialized system info as
        /// request fields. Returns true whether or not the call succeeds, so failures show up only
        /// in the log.
        /// </summary>
        public async Task<bool> AgentPingSaas()
        {
            try
            {
                var request = new RestRequest($"saas/endpoint/add", Method.Post);

                request.AddParameter("pc_id", Systems.GetPcId(), ParameterType.GetOrPost);
                request.AddParameter("json_data", JsonConvert.SerializeObject(Systems.GetSystemInfo()), ParameterType.GetOrPost);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: AgentPingSaas - Error: {response.StatusCode} - {response.Content}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: AgentPingSaas - Error: {ex}");
            }
            return true;
        }

        /// <summary>
        /// Asks for a new access token for username through the current bearer client. Returns that
        /// token, or "" on a failed status, the denial reply checked below, or an exception.
        /// </summary>
        public async Task<string> ReAuthen(string username)
        {
            try
            {
                string encodedUsername = Uri.EscapeDataString(username);
                var request = new RestRequest($"agent/re-authen?username={encodedUsername}", Method.Post);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ReAuthen - Error: {response.StatusCode} - {response.Content}");
                    return "";
                }

                // Exact match on the raw body, quotes included, so this message must arrive as a
                // JSON string with this exact wording. Any other body goes on to NewToken parsing.
                if (response.Content == "\"Access denied: Invalid previous token.\"")
                {
                    return "";
                }

                var newToken = JsonConvert.DeserializeObject<NewToken>(response.Content);
                // A body of null makes newToken null; the property access then throws, and the
                // catch turns that into "".
                return newToken.Access_Token;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: AgentPingSaas - Error: {ex}");
            }
            return "";
        }

        /// <summary>
        /// Fetches the company's feature rows for app type "application". Unlike
        /// GetFeatureStatusesAsyncSaas, it returns the rows as sent and adds no defaults.
        /// </summary>
        public async Task<List<CompanyFeatureItem>> GetCompanyFeatures()
        {
            try
            {
                string encodedAppType = Uri.EscapeDataString("application");
                var request = new RestRequest($"saas/get-feature?app_type={encodedAppType}", Method.Get);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.GetFeatureStatusesAsyncSaas - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                var result = new List<CompanyFeatureItem>();
                // A blank or "[]" body yields an empty list rather than null.
                if (!string.IsNullOrWhiteSpace(response.Content) && response.Content != "[]")
                {
                    result = JsonConvert.DeserializeObject<List<CompanyFeatureItem>>(response.Content);
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.GetCompanyFeatures - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns a one-entry list holding auto-update, whose value is "on" unless a server row of
        /// that name supplies another. Returns null on a failed status or an exception.
        /// </summary>
        public async Task<List<CompanyFeatureItem>> GetFeatureStatusesAsyncSaas(string appType)
        {
            try
            {
                string encodedAppType = Uri.EscapeDataString(appType);

                var request = new RestRequest($"saas/get-feature?app_type={encodedAppType}", Method.Get);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.GetFeatureStatusesAsyncSaas - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                if (response.Content != "[]")
                {
                    var fetched_features = JsonConvert.DeserializeObject<List<CompanyFeatureItem>>(response.Content);
                    var list_features = new List<CompanyFeatureItem>();

                    var auto_update = new CompanyFeatureItem { Feature_Name = "auto-update", Field1 = "on" };
                    // As in GetFeatureStatusesAsync, the last matching row wins and other names
                    // are dropped. For example, rows auto-update=off and end-point=off give
                    // [auto-update=off].
                    foreach (var feat in fetched_features)
                    {
                        if (feat.Feature_Name == auto_update.Feature_Name)
                        {
                            auto_update.Field1 = feat.Field1;
                        }
                    }
                    list_features.Add(auto_update);
                    return list_features;
                }
                else
                {
                    var list_features = new List<CompanyFeatureItem>();

                    var auto_update = new CompanyFeatureItem { Feature_Name = "auto-update", Field1 = "on" };
                    list_features.Add(auto_update);
                    return list_features;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.GetFeatureStatusesAsync - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Gets the socket address for this app type and machine. Returns only Url, or null on a
        /// failed status, an exception, or a body that deserializes to null.
        /// </summary>
        public async Task<string> GetWebSocketUrl(string appType, string pc_id)
        {
            try
            {
                string encodedAppType = Uri.EscapeDataString(appType);
                string encodedPcId = Uri.EscapeDataString(pc_id);
                var request = new RestRequest($"socket/get-client-tokens?app_type={encodedAppType}&pc_id={encodedPcId}", Method.Get);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: ApiService.GetWebSocketUrl - Error: {response.StatusCode} - {response.Content}");
                    return null;
                }

                var result = JsonConvert.DeserializeObject<WebSocketUrl>(response.Content);
                return result?.Url;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: ApiService.GetWebSocketUrl - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Asks the service's llm endpoint to classify eventData. The instructions, the event text
        /// and the model name all go as query parameters, and the reply is parsed into LLMResponse.
        /// </summary>
        public async Task<LLMResponse> PostLLM(string eventData)
        {
            try
            {
                // The instructions ask for a single JSON object whose keys match LLMResponse, with
                // BENIGN as the answer when the model is unsure.
                string systemMessage =
                    "\r\n" +
                    "                    You are an expert in cybersecurity incident analysis\r\n" +
                    "                    Choose only one best classification\r\n" +
                    "                    If you unsure, consider be BENIGN\r\n" +
                    "                    If BENIGN, leave mitre_technique and severity empty (\"\")\r\n" +
                    "                    If MALWARE, give the best MITRE ATTACK Technique and severity\r\n" +
                    "                    RETURN FORMAT\r\n" +
                    "                    {\r\n" +
                    "                      \"classification\": \",\r\n" +
                    "                      \"mitre_technique\": \"\r\n" +
                    "                      \"severity: \"\r\n" +
                    "                    }\r\n" +
                    "                ";

                var request = new RestRequest("llm", Method.Post);

                request.AddParameter("app_type", "application", ParameterType.QueryString);
                request.AddParameter("system_message", systemMessage, ParameterType.QueryString);
                request.AddParameter("user_question", eventData, ParameterType.QueryString);
                request.AddParameter("model_name", "gpt-4.1-nano", ParameterType.QueryString);

                RestResponse response = await _client.ExecuteAsync(request);
                // A failed status is only logged. The body is still parsed below, and if parsing
                // throws, the catch returns null.
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: PostLLM - Error: {response.StatusCode} - {response.Content}");
                }

                // The reply is a JSON object of strings whose "response" entry holds the model's
                // answer as JSON text, which is parsed a second time. A missing key throws
                // KeyNotFoundException and ends in the catch.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                return JsonConvert.DeserializeObject<LLMResponse>(dict["response"]);
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: PostLLM - Error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Saves an event with its verdict, blocked state and JSON data, all as query parameters.
        /// Returns true once the request completes, even with a failed status, and false only on an
        /// exception.
        /// </summary>
        public async Task<bool> PostLLMSaveLogs(int eventId, string eventData, string status, string blockedStatus, string jsonData)
        {
            try
            {
                var request = new RestRequest("llm/log/save", Method.Post);

                request.AddParameter("app_type", "application", ParameterType.QueryString);
                request.AddParameter("event_id", eventId, ParameterType.QueryString);
                request.AddParameter("event_data", eventData, ParameterType.QueryString);
                request.AddParameter("status", status, ParameterType.QueryString);
                request.AddParameter("blocked_status", blockedStatus, ParameterType.QueryString);
                request.AddParameter("json_data", jsonData, ParameterType.QueryString);

                RestResponse response = await _client.ExecuteAsync(request);
                if (!response.IsSuccessful)
                {
                    Logger.Log($"Function: PostLLMSaveLogs - Error: {response.StatusCode} - {response.Content}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Function: PostLLMSaveLogs - Error: {ex}");
                return false;
            }
        }
    }
}

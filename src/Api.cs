/*
 * Holds the server origin and bearer token, and persists both under a per-user local folder. The
 * constructor restores them. SetServer checks and saves the origin, Login stores a new token
 * encrypted through Vault, and Send attaches the token to each JSON request. Clear resets the
 * token, the session file and the cache together, and it runs on an origin change or on any 401.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Stayover
{
    public sealed class Api : IDisposable
    {
        /// <summary>
        /// Case-insensitive, so a camelCase JSON field such as token fills the Token property.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        public static readonly string Folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stayover");
        public string BaseUrl { get; private set; } = "https://server.example";
        public string Token { get; private set; } = "";
        private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(25) };

        public Api()
        {
            System.IO.Directory.CreateDirectory(Folder);
            string server = System.IO.Path.Combine(Folder, "server.txt");
            if (System.IO.File.Exists(server)) BaseUrl = System.IO.File.ReadAllText(server).Trim();
            string sessionPath = System.IO.Path.Combine(Folder, "session.bin");
            try
            {
                // A corrupt session file or a failed decryption throws, and the catch leaves the
                // client signed out instead of failing startup.
                if (System.IO.File.Exists(sessionPath)) Token = Encoding.UTF8.GetString(Vault.Unprotect(System.IO.File.ReadAllBytes(sessionPath)));
            }
            catch
            {
                Token = "";
            }
        }

        public void SetServer(string value)
        {
            Uri uri = new(value.Trim().TrimEnd('/'));
            if (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) throw new Exception("Use HTTPS for a remote server. HTTP is allowed only for localhost.");
            if (!string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new Exception("Enter only the server origin, such as https://api.example.com.");
            string origin = uri.GetLeftPart(UriPartial.Authority);
            // Switching servers drops the old token and cache, so a token issued by one origin is
            // not sent to another.
            if (BaseUrl != origin) Clear();
            BaseUrl = origin;
            System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, "server.txt"), BaseUrl);
        }

        public async System.Threading.Tasks.Task<T> Send<T>(string path, HttpMethod method = null, object body = null)
        {
            using HttpRequestMessage request = new(method ?? HttpMethod.Get, BaseUrl + path);
            if (Token != "") request.Headers.Authorization = new("Bearer", Token);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.SendAsync(request);
            // The body is read before the status check so that error responses can be parsed for
            // their message.
            string text = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // After a 401, later requests go out without a token until Login runs again.
                Clear();
                throw new UnauthorizedAccessException("Sign in required.");
            }
            if (!response.IsSuccessStatusCode)
            {
                // A JSON body with an error string becomes the message. Any other body, such as
                // an HTML page with status 502, yields "Server returned 502".
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(text);
                    throw new ApiException(doc.RootElement.GetProperty("error").GetString() ?? "Request failed");
                }
                catch (Exception e) when (e is not ApiException)
                {
                    throw new ApiException("Server returned " + (int)response.StatusCode);
                }
            }
            T result = JsonSerializer.Deserialize<T>(text, Json);
            // A literal null body deserializes to null for reference types and is rejected here.
            if (result == null) throw new Exception("Empty server response");
            return result;
        }

        public async System.Threading.Tasks.Task Login(string password)
        {
            LoginReply reply = await Send<LoginReply>("/api/login", HttpMethod.Post, new { username = "admin", password });
            Token = reply.Token;
            // Only the encrypted form reaches disk, and the plain token stays in memory.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(Folder, "session.bin"), Vault.Protect(Encoding.UTF8.GetBytes(Token)));
        }

        private sealed class LoginReply { public string Token { get; set; } = ""; }

        public Dashboard Cache()
        {
            // A missing or malformed cache file yields null rather than an exception.
            try { return JsonSerializer.Deserialize<Dashboard>(System.IO.File.ReadAllText(System.IO.Path.Combine(Folder, "cache.json")), Json); }
            catch { return null; }
        }

        public void SaveCache(Dashboard d) => System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, "cache.json"), JsonSerializer.Serialize(d));

        public void Clear()
        {
            Token = "";
            foreach (string name in new[] { "session.bin", "cache.json" })
            {
                string path = System.IO.Path.Combine(Folder, name);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
        }

        public void Dispose() => http.Dispose();
    }

    public sealed class ApiException(string message) : Exception(message)
    {
    }
}

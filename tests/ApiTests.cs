/*
 * Tests of the jobs that run under the window: setting the server, signing in, loading and caching
 * the dashboard, and the error replies, all through Api as MainWindow uses it. A small HttpListener
 * on 127.0.0.1 plays the server where a reply must be chosen. Api.Folder follows XDG_DATA_HOME,
 * which the module initializer points at a temporary folder; the tests share it, so they run one
 * at a time and each starts with it empty.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stayover.Tests;

/// <summary>
/// Each test gets its own instance of this class, so it also gets its own TestServer and a freshly
/// emptied data folder, and Dispose closes that server.
/// </summary>
public sealed class ApiTests : IDisposable
{
    /// <summary>
    /// A module initializer runs before any test code touches Api, and Api.Folder is a static
    /// readonly field computed once, so the variable has to be set here; setting it later would not
    /// move the folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("stayover-tests").FullName);

    private readonly TestServer server = new();
    private static string Session => Path.Combine(Api.Folder, "session.bin");

    public ApiTests()
    {
        // The Api constructor creates the folder again, so each test starts with the default
        // origin and no server.txt, session.bin or cache.json.
        if (Directory.Exists(Api.Folder)) Directory.Delete(Api.Folder, true);
    }

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Points a new Api at the listener and signs it in. The move from the default origin triggers
    /// Clear, which does nothing on an empty folder.
    /// </summary>
    private async Task<Api> SignedIn(string token = "t0k3n")
    {
        Api api = new();
        api.SetServer(server.Origin);
        // The reply is queued before Login because TestServer answers each request with the reply
        // last chosen.
        server.Reply(200, "{\"token\":\"" + token + "\"}");
        await api.Login("secret");
        return api;
    }

    [Fact]
    public void SetServer_TakesOriginsRestoresThemAndRejectsOthers()
    {
        using (Api api = new())
        {
            api.SetServer(" https://hotel.example/ ");
            Assert.Equal("https://hotel.example", api.BaseUrl);
        }
        using (Api api = new())
        {
            // A second instance reads server.txt, showing that the origin survives a restart.
            Assert.Equal("https://hotel.example", api.BaseUrl);
            // HTTP passes here only because localhost is a loopback host.
            api.SetServer("http://localhost:5080/");
            Assert.Equal("http://localhost:5080", api.BaseUrl);
            Assert.Equal("Use HTTPS for a remote server. HTTP is allowed only for localhost.", Assert.Throws<Exception>(() => api.SetServer("http://hotel.example")).Message);
            Assert.Equal("Enter only the server origin, such as https://api.example.com.", Assert.Throws<Exception>(() => api.SetServer("https://hotel.example/api")).Message);
            Assert.Throws<UriFormatException>(() => api.SetServer(""));
            // Each rejected call throws before BaseUrl is assigned, so the last good origin stays.
            Assert.Equal("http://localhost:5080", api.BaseUrl);
        }
    }

    [Fact]
    public async Task SetServer_ChangeOfOriginSignsOutAndDropsCache()
    {
        using Api api = await SignedIn();
        api.SaveCache(new Dashboard { Today = "2026-12-16" });
        // A trailing slash yields the same origin, so Clear does not run and the token and cache
        // stay.
        api.SetServer(server.Origin + "/");
        Assert.Equal("t0k3n", api.Token);
        Assert.NotNull(api.Cache());

        api.SetServer("https://other.example");
        Assert.Equal("", api.Token);
        Assert.Null(api.Cache());
        Assert.False(File.Exists(Session));
    }

    [Fact]
    public async Task SignInAndLoad_SendsTokenSavesItEncryptedAndCachesTheDashboard()
    {
        using (Api api = await SignedIn("s3cr3t-t0k3n"))
        {
            Assert.Equal("POST /api/login", server.Request);
            // The anonymous object serializes with its property names and order as written.
            Assert.Equal("{\"username\":\"admin\",\"password\":\"secret\"}", server.Body);
            // This only checks that the token's text does not appear in the file.
            Assert.DoesNotContain("s3cr3t-t0k3n", Encoding.UTF8.GetString(File.ReadAllBytes(Session)));
        }
        using (Api api = new())
        {
            // The fresh instance decrypts session.bin, so the Protect and Unprotect round trip is
            // tested.
            Assert.Equal("s3cr3t-t0k3n", api.Token);
            // The reply uses camelCase keys, which the case-insensitive Api.Json options map onto
            // the Dashboard properties.
            server.Reply(200, "{\"today\":\"2026-12-16\",\"stays\":[{\"room\":\"101\",\"days\":[\"Mon\",\"Tue\"]}],"
                + "\"balances\":[{\"cents\":123456}],\"inHouse\":{\"total\":3,\"tiers\":{\"gold\":2}},\"missingSources\":[\"arrivals\"]}");
            Dashboard d = await api.Send<Dashboard>("/api/dashboard");
            Assert.Equal("GET /api/dashboard", server.Request);
            Assert.Equal("Bearer s3cr3t-t0k3n", server.Authorization);
            Assert.Equal("2026-12-16", d.Today);
            Assert.Equal(["Mon", "Tue"], d.Stays[0].Days);
            Assert.Equal("$1,234.56", d.Balances[0].Amount);
            Assert.Equal(2, d.InHouse.Tiers["gold"]);
            Assert.Equal(["arrivals"], d.MissingSources);

            // SaveCache writes with default options, and Cache reads with case-insensitive ones,
            // so the saved names are matched either way.
            api.SaveCache(d);
            Dashboard cached = api.Cache();
            Assert.Equal("101", cached.Stays[0].Room);
            Assert.Equal(3, cached.InHouse.Total);
        }
    }

    [Fact]
    public async Task Send_TurnsErrorRepliesIntoTheirMessages()
    {
        using Api api = await SignedIn();
        server.Reply(400, "{\"error\":\"Wrong password.\"}");
        Assert.Equal("Wrong password.", (await Assert.ThrowsAsync<ApiException>(() => api.Send<Dashboard>("/api/dashboard"))).Message);
        // The HTML body makes JsonDocument.Parse throw, and the catch falls back to the status
        // code.
        server.Reply(502, "<html>Bad Gateway</html>");
        Assert.Equal("Server returned 502", (await Assert.ThrowsAsync<ApiException>(() => api.Send<Dashboard>("/api/dashboard"))).Message);
        // The JSON parses but has no error property, so GetProperty throws and the status code is
        // used.
        server.Reply(500, "{\"message\":\"down\"}");
        Assert.Equal("Server returned 500", (await Assert.ThrowsAsync<ApiException>(() => api.Send<Dashboard>("/api/dashboard"))).Message);
        // The root is an array, so GetProperty throws and the reply again becomes "Server returned
        // 500".
        server.Reply(500, "[]");
        Assert.Equal("Server returned 500", (await Assert.ThrowsAsync<ApiException>(() => api.Send<Dashboard>("/api/dashboard"))).Message);
        server.Reply(200, "null");
        // Assert.ThrowsAsync matches the exact type, so this also shows that an empty reply is a
        // plain Exception and not an ApiException.
        Assert.Equal("Empty server response", (await Assert.ThrowsAsync<Exception>(() => api.Send<Dashboard>("/api/dashboard"))).Message);
        // None of the non-401 failures signs out.
        Assert.Equal("t0k3n", api.Token);

        api.SaveCache(new Dashboard());
        server.Reply(401, "");
        Assert.Equal("Sign in required.", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.Send<Dashboard>("/api/dashboard"))).Message);
        Assert.Equal("", api.Token);
        Assert.False(File.Exists(Session));
        Assert.Null(api.Cache());
        // The reply is still 401, and the request went out with no Authorization header, which the
        // listener records as null.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.Send<Dashboard>("/api/dashboard"));
        Assert.Null(server.Authorization);
    }

    [Fact]
    public async Task SignOut_ForgetsTokenAndCache()
    {
        using (Api api = await SignedIn())
        {
            api.SaveCache(new Dashboard());
            api.Clear();
            Assert.Equal("", api.Token);
            Assert.Null(api.Cache());
        }
        // Clear deleted session.bin, so a new instance has no token to restore.
        using (Api api = new()) Assert.Equal("", api.Token);
    }

    [Fact]
    public void CorruptFiles_StartSignedOutWithNoCache()
    {
        Directory.CreateDirectory(Api.Folder);
        // The test expects these bytes to fail decryption, so the constructor's catch leaves Token
        // empty.
        File.WriteAllText(Session, "not a protected token");
        // This JSON is cut off, so deserializing it throws and Cache returns null.
        File.WriteAllText(Path.Combine(Api.Folder, "cache.json"), "{\"today\":");
        using Api api = new();
        Assert.Equal("", api.Token);
        Assert.Null(api.Cache());
    }

    [Fact]
    public void BalanceAmount_ShowsDollarsOrTheState()
    {
        Assert.Equal("$1,234.56", new Balance { Cents = 123456 }.Amount);
        Assert.Equal("Pending", new Balance { BalanceState = "Pending" }.Amount);
    }

    /// <summary>Answers every request with the reply last chosen and keeps what the last one sent.</summary>
    private sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private int status = 200;
        private string reply = "{}";
        public string Origin { get; }
        public string Request { get; private set; }
        public string Authorization { get; private set; }
        public string Body { get; private set; }

        public TestServer()
        {
            // Port 0 makes the system pick a free loopback port. That port is then handed to
            // HttpListener, which needs a fixed port in its prefix.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(Origin + "/");
            listener.Start();
            // Serve runs in the background until its first await, and its task is discarded.
            _ = Serve();
        }

        public void Reply(int status, string body) => (this.status, reply) = (status, body);

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning here ends
                // the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The request is recorded before the reply is sent, so a test that awaited Send
                // reads the values from this request.
                Request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                // The header indexer gives null when the request carries no Authorization header.
                Authorization = context.Request.Headers["Authorization"];
                Body = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes);
                // Close finishes the response, and that lets the client's SendAsync complete.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}

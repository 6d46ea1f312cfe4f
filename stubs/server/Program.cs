/*
 * Stand-in for the hotel's back-end server, with only what Stayover calls. POST /api/login takes
 * user admin with the password of the setting Password and hands out a new random token;
 * GET /api/dashboard returns, for a token it handed out, the JSON file named by the setting
 * Dashboard (default: the sample dashboard.json beside it), and 401 otherwise.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

WebApplication app = WebApplication.Create(args);
string password = app.Configuration["Password"];
string dashboard = app.Configuration["Dashboard"] ?? Path.Combine(AppContext.BaseDirectory, "dashboard.json");
ConcurrentDictionary<string, bool> tokens = new();

app.MapPost("/api/login", (LoginRequest login) =>
{
    if (login.Username != "admin" || string.IsNullOrEmpty(password) || login.Password != password)
        return Results.Json(new { error = "Wrong user name or password." }, statusCode: 400);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = true;
    return Results.Json(new { token });
});

app.MapGet("/api/dashboard", (HttpRequest request) =>
{
    string authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization[7..])
        ? Results.Text(File.ReadAllText(dashboard), "application/json")
        : Results.Unauthorized();
});

app.Run();

record LoginRequest(string Username, string Password);

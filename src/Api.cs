/*
 * Sends JSON requests to the server under its "/api" prefix, adds the saved access token as a
 * Bearer header, and returns the parsed reply as a JsonNode. Any failure surfaces as an
 * ApiException carrying a short code and a message to show. A 401 on a request that carried a
 * token clears the session and raises SignedOut. Store keeps the server address and the tokens in
 * settings.json. SetServer and SaveSession write that file at once, and the next request reads the
 * new values.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebsiteManager;

/// <summary>The NorvaZa API: JSON in and out, signed with the saved session.</summary>
public sealed class Api
{
    /// <summary>
    /// One client is reused for every request this Api sends.
    /// </summary>
    private readonly HttpClient http = new();
    private readonly Store store;

    public Api(Store store) => this.store = store;

    /// <summary>The session ended on the server; the sign-in screen is shown again.</summary>
    public event Action? SignedOut;

    public string Server => store.Server;

    public bool HasSession => AccessToken.Length > 0;

    /// <summary>
    /// Read anew from store.Tokens on each use, so a SaveSession or ClearSession takes effect on
    /// the very next request.
    /// </summary>
    private string AccessToken => Fmt.S(store.Tokens, "access_token");

    public void SetServer(string server)
    {
        store.Server = server.TrimEnd('/');
        store.Save();
    }

    public void SaveSession(JsonNode? tokens)
    {
        // DeepClone detaches the stored tokens from the caller's node, so later changes to that
        // node do not reach the store; null clears the session.
        store.Tokens = tokens?.DeepClone();
        store.Save();
    }

    public void ClearSession() => SaveSession(null);

    /// <summary>
    /// Escapes one value for use inside a path or query, e.g. "a b/c" becomes "a%20b%2Fc".
    /// </summary>
    public static string Q(string value) => Uri.EscapeDataString(value);

    public Task<JsonNode> Get(string path) => Send(HttpMethod.Get, path, null);

    public Task<JsonNode> Post(string path, object? body) => Send(HttpMethod.Post, path, body);

    public Task<JsonNode> Put(string path, object? body) => Send(HttpMethod.Put, path, body);

    public Task<JsonNode> Delete(string path) => Send(HttpMethod.Delete, path, null);

    private async Task<JsonNode> Send(HttpMethod method, string path, object? body)
    {
        // The token is read once so that the 401 check below tests the same token that was sent.
        var token = AccessToken;
        // The path is appended as is, e.g. Get("/me/wallet") requests Server + "/api/me/wallet".
        using var request = new HttpRequestMessage(method, store.Server + "/api" + path);
        if (token.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        HttpStatusCode status;
        string text;
        try
        {
            using var response = await http.SendAsync(request);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Connection failures and timeouts both become code "network".
            throw new ApiException("network", "The server could not be reached. Check your internet connection and try again.");
        }

        JsonNode? doc;
        try
        {
            // A body that is not JSON, including an empty one, gives null instead of throwing, so
            // an error status still reaches its own message below.
            doc = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            doc = null;
        }

        if ((int)status is < 200 or > 299)
        {
            // Without a sent token, a 401 (for example from a sign-in attempt) does not sign
            // anyone out.
            if (status == HttpStatusCode.Unauthorized && token.Length > 0)
            {
                ClearSession();
                SignedOut?.Invoke();
            }
            // The error body is expected as {"error":{"code","message"}}; an empty code or message
            // falls back, e.g. a bare 503 gives "http_503" and "The server answered with an error
            // (503).".
            var error = (doc as JsonObject)?["error"];
            throw new ApiException(
                Fmt.S(error, "code") is { Length: > 0 } code ? code : "http_" + (int)status,
                Fmt.S(error, "message") is { Length: > 0 } message ? message : $"The server answered with an error ({(int)status}).");
        }
        // A success whose body is unreadable, or is the JSON literal null, is also an error.
        return doc ?? throw new ApiException("bad_response", "The server sent an answer that could not be read.");
    }
}

public sealed class ApiException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Holds "network", "bad_response", "http_N" or the code the server sent.
    /// </summary>
    public string Code { get; } = code;

    /// <summary>The message to show.</summary>
    public string Display => Message;
}

public static class AppInfo
{
    /// <summary>
    /// Three parts, e.g. "1.2.3".
    /// </summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
}

/// <summary>Keeps the server address and the session tokens between runs.</summary>
public sealed class Store
{
    private readonly string folder;

    /// <summary>
    /// A missing or unreadable settings file leaves the defaults. A saved server is taken only if
    /// it passes IsAllowedServer, while the tokens are loaded either way.
    /// </summary>
    public Store(string folder)
    {
        this.folder = folder;
        try
        {
            var saved = JsonNode.Parse(File.ReadAllText(FilePath));
            if (IsAllowedServer(Fmt.S(saved, "server")))
            {
                Server = Fmt.S(saved, "server");
            }
            Tokens = saved?["tokens"]?.DeepClone();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
        }
    }

    public string Server { get; set; } = "https://norvaza.com";

    public JsonNode? Tokens { get; set; }

    private string FilePath => Path.Combine(folder, "settings.json");

    public static bool IsAllowedServer(string server) =>
        Uri.TryCreate(server, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Rewrites the whole file with both values each time.
            File.WriteAllText(FilePath, new JsonObject { ["server"] = Server, ["tokens"] = Tokens?.DeepClone() }.ToJsonString());
        }
        catch (IOException)
        {
        }
    }
}

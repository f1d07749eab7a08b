/*
 * Tests of the Api client, each run against a TestServer and a temporary folder that backs its
 * Store. Connect builds an Api over that folder and points it at a server address. The server
 * returns its queued answers in order and records every request. The tests can therefore check
 * both what Api returns or throws and the method, path, Authorization header and JSON body that
 * reached the server. Saved server and session state lasts only for one test, because the folder
 * is deleted on Dispose.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace WebsiteManager.Tests;

public sealed class ApiTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test gets its own empty
    /// folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private Api Connect(string server)
    {
        var api = new Api(new Store(folder));
        api.SetServer(server);
        return api;
    }

    [Fact]
    public async Task SignsInThenSendsTheAccessToken()
    {
        using var server = new TestServer((200, """{"tokens":{"access_token":"tok-1"}}"""), (200, """{"user":{"name":"Ann"}}"""));
        var api = Connect(server.Url);

        // The "tokens" node of the sign-in answer becomes the session. Requests record 0 shows
        // that "/auth/login" arrives as "/api/auth/login" and that it carries no Authorization
        // header yet. Record 1 shows that the next call carries "Bearer tok-1".
        api.SaveSession((await api.Post("/auth/login", new { email = "ann@example.com", device_name = "PC" }))["tokens"]);
        var me = await api.Get("/me");

        Assert.Equal("Ann", Fmt.S(me["user"], "name"));
        Assert.Equal(("POST", "/api/auth/login", "", """{"email":"ann@example.com","device_name":"PC"}"""), server.Requests[0]);
        Assert.Equal(("GET", "/api/me", "Bearer tok-1", ""), server.Requests[1]);
    }

    [Fact]
    public void TheServerAndTheSessionAreKeptBetweenRuns()
    {
        var api = Connect("https://localhost:5001");
        // Here the session node is given directly, with access_token at its top level.
        api.SaveSession(JsonNode.Parse("""{"access_token":"tok-1"}"""));

        // A second Api over a new Store on the same folder reads back the server address and the
        // session that the first one saved.
        var next = new Api(new Store(folder));
        Assert.Equal("https://localhost:5001", next.Server);
        Assert.True(next.HasSession);

        next.ClearSession();
        Assert.False(new Api(new Store(folder)).HasSession);
    }

    [Fact]
    public async Task AnErrorAnswerBecomesAnApiException()
    {
        // The three answers are used in order by the three calls below: a JSON error, an HTML
        // error page, and a success whose body is not JSON.
        using var server = new TestServer(
            (422, """{"error":{"code":"weak_password","message":"The password is too short."}}"""),
            (502, "<html>Bad gateway</html>"),
            (200, "not json"));
        var api = Connect(server.Url);

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.Post("/auth/register", new { password = "short" }));
        // The code and the message are taken from the "error" object of the answer body.
        Assert.Equal(("weak_password", "The password is too short."), (refused.Code, refused.Display));
        // An error answer with no readable error object gets a code made from its status, such as
        // "http_502".
        Assert.Equal("http_502", (await Assert.ThrowsAsync<ApiException>(() => api.Get("/me"))).Code);
        // A 200 answer whose body does not parse gives "bad_response".
        Assert.Equal("bad_response", (await Assert.ThrowsAsync<ApiException>(() => api.Get("/me"))).Code);
    }

    [Fact]
    public async Task A401OnASessionEndsItAndSignsOut()
    {
        using var server = new TestServer(
            (401, """{"error":{"code":"invalid_credentials","message":"Wrong password."}}"""),
            (401, """{"error":{"code":"unauthorized","message":"Your session has ended."}}"""));
        var api = Connect(server.Url);
        var signedOut = 0;
        api.SignedOut += () => signedOut++;

        // A 401 while no session is saved, as on a failed sign-in, does not raise SignedOut.
        await Assert.ThrowsAsync<ApiException>(() => api.Post("/auth/login", new { password = "wrong" }));
        Assert.Equal(0, signedOut);

        api.SaveSession(JsonNode.Parse("""{"access_token":"tok-1"}"""));
        // With a session saved, a 401 clears it and raises SignedOut exactly once.
        await Assert.ThrowsAsync<ApiException>(() => api.Get("/me"));
        Assert.Equal(1, signedOut);
        Assert.False(api.HasSession);
    }

    [Fact]
    public async Task AServerThatCannotBeReachedThrowsANetworkError()
    {
        // FreePort hands back a port that nothing listens on, so the connection is refused and Api
        // reports the code "network".
        var api = Connect("http://127.0.0.1:" + TestServer.FreePort());

        Assert.Equal("network", (await Assert.ThrowsAsync<ApiException>(() => api.Get("/me"))).Code);
    }

    [Fact]
    public void OnlyAnHttpsServerIsAllowed()
    {
        Assert.True(Store.IsAllowedServer("https://localhost:5001"));
        Assert.False(Store.IsAllowedServer("http://localhost:5001"));
        Assert.False(Store.IsAllowedServer("localhost:5001"));
    }
}

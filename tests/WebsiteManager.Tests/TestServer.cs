/*
 * The constructor takes a free loopback port, starts an HttpListener on it and starts Serve
 * without awaiting it. Serve loops: for each request it records the method, raw path,
 * Authorization header and body in Requests, then replies with the next queued status and body.
 * Dispose closes the listener. The pending GetContextAsync then throws, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebsiteManager.Tests;

/// <summary>A small HTTP server on 127.0.0.1 that gives each request the next answer, and keeps what it was sent.</summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Queue<(int Status, string Body)> answers;

    public TestServer(params (int Status, string Body)[] answers)
    {
        // The answers are copied into a queue, so one answer is used per request, in the order the
        // requests arrive.
        this.answers = new(answers);
        Url = "http://127.0.0.1:" + FreePort();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // The loop runs in the background, so the constructor returns at once with the server
        // already listening.
        _ = Serve();
    }

    public string Url { get; }

    public List<(string Method, string Path, string Authorization, string Body)> Requests { get; } = [];

    public static int FreePort()
    {
        // Port 0 lets the system choose an unused port. The probe stops at once so that the caller
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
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
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            using var reader = new StreamReader(context.Request.InputStream);
            // A request with no Authorization header is recorded as an empty string, which is what
            // the tests compare against.
            Requests.Add((context.Request.HttpMethod, context.Request.RawUrl!, context.Request.Headers["Authorization"] ?? "", await reader.ReadToEndAsync()));
            // Dequeue throws InvalidOperationException once the queue is empty, so each test
            // queues one answer per request it makes.
            var (status, body) = answers.Dequeue();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/*
 * Tests HttpRequestWrapper, a RestSharp-based client, against an in-process HttpListener server
 * that records every request and answers through a handler supplied by each test. The tests cover
 * each verb with and without typed deserialization, default headers, and how failures come back
 * per verb. They also cover OAuth2 client-credentials tokens and their renewal, and three styles
 * of rate limiting. The wrapper's waits can only be observed as elapsed time, so timing assertions
 * use wide ranges: under 900 ms means no wait, 950 ms or more means a wait of about one second.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanriNia.Wrappers;
using RestSharp;

namespace LanriNia.Tests;

/// <summary>A loopback HTTP server playing both the API and the OAuth2 token endpoint.</summary>
public sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Snapshot of one request; Query keeps the leading "?" that Uri.Query gives, so no query means
    /// an empty string.
    /// </summary>
    public sealed record Call(string Method, string Path, string Query, NameValueCollectionView Headers, string Body);
    public sealed record NameValueCollectionView(Dictionary<string, string> Values)
    {
        /// <summary>
        /// Lookup ignores case because Serve stores every header key lower-cased and the indexer
        /// lower-cases the requested name; for example, ["X-Shop"] reads key "x-shop". A missing
        /// header gives null.
        /// </summary>
        public string? this[string name] => Values.TryGetValue(name.ToLowerInvariant(), out var v) ? v : null;
    }
    public sealed record Reply(int Status, string Body, Dictionary<string, string>? Headers = null);

    private readonly HttpListener _listener = new();
    private readonly Func<Call, Reply> _handler;
    /// <summary>
    /// Filled by the background serving task while tests read it, hence a concurrent queue; its
    /// order is arrival order.
    /// </summary>
    public ConcurrentQueue<Call> Calls { get; } = new();
    public string BaseUrl { get; }

    public LoopbackServer(Func<Call, Reply> handler)
    {
        // Port 0 lets the operating system pick a free port; the probe stops at once so
        // HttpListener can bind that same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _handler = handler;
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Serving runs in the background for the server's lifetime; the discarded task ends when
        // Dispose closes the listener.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and returning here is how the
            // loop ends after Dispose.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            // Keys are lower-cased to suit NameValueCollectionView; AllKeys lists each name once,
            // and the indexer joins repeated values with commas.
            var headers = request.Headers.AllKeys.ToDictionary(k => k!.ToLowerInvariant(), k => request.Headers[k]!);
            var call = new Call(request.HttpMethod, request.Url!.AbsolutePath, request.Url.Query,
                new NameValueCollectionView(headers), new StreamReader(request.InputStream).ReadToEnd());
            Calls.Enqueue(call);
            // The handler runs inside this loop, one request at a time, so a slow handler delays
            // every later request.
            var reply = _handler(call);
            context.Response.StatusCode = reply.Status;
            // Headers are optional; a null dictionary becomes an empty one, so the loop simply
            // runs zero times.
            foreach (var (name, value) in reply.Headers ?? new()) context.Response.Headers[name] = value;
            var body = Encoding.UTF8.GetBytes(reply.Body);
            // Every reply is labelled JSON whatever its status, which lets the wrapper deserialize
            // error bodies such as the 404 body in ExecuteRequestsShareTheFixedQuota.
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response sends it; without this the client would keep waiting for the
            // body to end.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public class HttpRequestWrapperTests
{
    /// <summary>
    /// Target of the typed calls; the default reply body maps to Name "n" and Count 2.
    /// </summary>
    public class Item
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    // The wrapper blocks pool threads (synchronous Execute, blocking rate-limit waits); on a two-core
    // machine the pool adds threads slowly, which stalls the loopback server and spoils the timings.
    static HttpRequestWrapperTests() => ThreadPool.SetMinThreads(32, 32);

    private static LoopbackServer.Reply Ok(string body = "{\"Name\":\"n\",\"Count\":2}", Dictionary<string, string>? headers = null) => new(200, body, headers);

    [Fact]
    public async Task MethodsReachTheServerAndFailuresAreAnsweredByKind()
    {
        // Any path starting with /fail gets a 500 with a non-JSON body; every other path gets the
        // default body.
        using var server = new LoopbackServer(call => call.Path.StartsWith("/fail") ? new(500, "boom") : Ok());
        var http = new HttpRequestWrapper(server.BaseUrl).AddDefaultHeader("X-Shop", "lanrinia")
            .AddDefaultHeaders(new Dictionary<string, string> { ["X-Other"] = "2" });
        var query = new Dictionary<string, string> { ["page"] = "3" };

        Assert.Equal(HttpStatusCode.OK, (await http.Get("items")).StatusCode);
        Assert.Equal(2, (await http.Get<Item>("items", query)).Count);
        Assert.Equal("n", (await http.Get<Item>("items")).Name);
        Assert.NotNull(await http.Get("items", query));
        Assert.Equal("n", (await http.Post<Item>("items", "{\"a\":1}", query)).Name);
        Assert.NotNull(await http.Post("items", "{\"a\":2}"));
        Assert.NotNull(await http.Put("items/1", "{\"a\":3}"));
        Assert.Equal(2, (await http.Put<Item>("items/1", "{}")).Count);
        Assert.NotNull(await http.Patch("items/1", "{\"a\":4}"));
        Assert.Equal(2, (await http.Patch<Item>("items/1", "{}")).Count);

        var calls = server.Calls.ToList();
        // The ten successful calls arrive before any /fail call. Index 1 is therefore the second
        // GET, with the query. Index 4 is the first POST and index 8 is the first PATCH.
        Assert.Equal(new[] { "GET", "GET", "GET", "GET", "POST", "POST", "PUT", "PUT", "PATCH", "PATCH" }, calls.Select(c => c.Method));
        Assert.All(calls, c => Assert.Equal(("lanrinia", "2"), (c.Headers["X-Shop"], c.Headers["X-Other"])));
        Assert.Equal("?page=3", calls[1].Query);
        Assert.Equal(("?page=3", "{\"a\":1}"), (calls[4].Query, calls[4].Body));
        Assert.Equal(("/items/1", "{\"a\":4}"), (calls[8].Path, calls[8].Body));

        // Failures split by verb here: the GET, PUT and PATCH calls to /fail come back as null,
        // while both POST forms throw. ThrowsAsync requires exactly System.Exception, not a
        // subclass.
        Assert.Null(await http.Get("fail"));
        Assert.Null(await http.Get<Item>("fail", query));
        Assert.Null(await http.Put("fail", "{}"));
        Assert.Null(await http.Patch<Item>("fail", "{}"));
        await Assert.ThrowsAsync<Exception>(() => http.Post("fail", "{}"));
        await Assert.ThrowsAsync<Exception>(() => http.Post<Item>("fail", "{}"));
    }

    [Fact]
    public async Task OAuthTokenIsFetchedSentAndRenewedAfterEightyPercentOfItsLife()
    {
        // Counts token requests; Interlocked is used because the handler runs on the server's
        // background task.
        int tokens = 0;
        using var server = new LoopbackServer(call => call.Path == "/token"
            ? Ok($"{{\"access_token\":\"t{Interlocked.Increment(ref tokens)}\",\"expires_in\":1,\"token_type\":\"Bearer\"}}")
            : Ok());
        var http = new HttpRequestWrapper(server.BaseUrl)
            .AddOAuthAuthentication("client", "secret", "orders.read", server.BaseUrl + "token");

        // The token is fetched inside AddOAuthAuthentication itself, before any API call, so the
        // token request is the only call recorded so far.
        var tokenCall = Assert.Single(server.Calls);
        // Client id and secret travel as Basic credentials in the header; grant type and scope
        // travel in the form body.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("client:secret")), tokenCall.Headers["Authorization"]);
        Assert.Equal("grant_type=client_credentials&scope=orders.read", tokenCall.Body);

        await http.Get("items");
        Assert.Equal("Bearer t1", server.Calls.Last().Headers["Authorization"]);
        await Task.Delay(900);
        await http.Get("items");
        Assert.Equal(2, tokens);
        Assert.Equal("Bearer t2", server.Calls.Last().Headers["Authorization"]);

        // A second AddOAuthAuthentication on a wrapper that already has it throws.
        Assert.Throws<Exception>(() => http.AddOAuthAuthentication("client", "secret", "s", server.BaseUrl + "token"));
        using var refusing = new LoopbackServer(_ => new(401, "no"));
        // A 401 from the token endpoint surfaces as a plain Exception with exactly this message.
        Assert.Equal("Authentication failed", Assert.Throws<Exception>(() =>
            new HttpRequestWrapper(refusing.BaseUrl).AddOAuthAuthentication("client", "wrong", "s", refusing.BaseUrl + "token")).Message);
    }

    /// <summary>
    /// Measures an async action from start to completion; Stopwatch is monotonic, unlike wall-clock
    /// time.
    /// </summary>
    private static async Task<long> Milliseconds(Func<Task> action)
    {
        var watch = Stopwatch.StartNew();
        await action();
        return watch.ElapsedMilliseconds;
    }

    [Fact]
    public async Task FixedQuotaWaitsWhenUsedUpThenRefills()
    {
        using var server = new LoopbackServer(_ => Ok());
        // Quota of 2 requests per 1-second window, as the timings show: a and b pass at once, and
        // c waits roughly a second for the refill.
        var http = new HttpRequestWrapper(server.BaseUrl).AddRateLimiting(2, 1);
        Assert.InRange(await Milliseconds(async () => { await http.Get("a"); await http.Get("b"); }), 0, 899);
        Assert.InRange(await Milliseconds(() => http.Get("c")), 950, 5000);
        // The request that waited takes one of the refilled slots.
        Assert.InRange(await Milliseconds(() => http.Get("d")), 0, 899);
        // c and d used up the refilled window, so e waits again.
        Assert.InRange(await Milliseconds(() => http.Get("e")), 950, 5000);
        // Header-based limiting cannot be added on top of a fixed quota.
        Assert.Throws<Exception>(() => http.AddRateLimiting("X-Remaining", 1));
    }

    [Fact]
    public async Task HeaderRateLimitsWaitAsTheResponsesSay()
    {
        // The handler reads this captured variable on each request, so changing it controls what
        // the next response reports.
        var remaining = "0";
        using var server = new LoopbackServer(call => call.Path == "/bare" ? Ok() : Ok(headers: new() { ["X-Remaining"] = remaining, ["X-Wait"] = "1" }));

        // The lower-case header name still works against the server's "X-Remaining", so the header
        // match ignores case.
        var byCount = new HttpRequestWrapper(server.BaseUrl).AddRateLimiting("x-remaining", 1);
        var byHeaders = new HttpRequestWrapper(server.BaseUrl).AddRateLimiting("X-Remaining", 0, "X-Wait");
        var handled = new List<HttpStatusCode>();
        var byHandler = new HttpRequestWrapper(server.BaseUrl).AddRateLimiting("X-Remaining", response => { handled.Add(response.StatusCode); return 1; });
        foreach (var http in new[] { byCount, byHeaders, byHandler })
        {
            // a goes out at once; its response reports 0 remaining, which makes the wrapper hold
            // back the next request.
            Assert.InRange(await Milliseconds(() => http.Get("a")), 0, 899);
            remaining = "5";
            // b waits about a second because of a's zero; b's response reports 5, so c goes out
            // without waiting.
            Assert.InRange(await Milliseconds(() => http.Get("b")), 950, 5000);
            Assert.InRange(await Milliseconds(() => http.Get("c")), 0, 899);
            // Reset so the next wrapper's first request again sees 0 remaining.
            remaining = "0";
        }
        // Only a's response reported zero, yet the handler saw all three of byHandler's responses,
        // so it is consulted on each response that carries the header.
        Assert.Equal(3, handled.Count);
        // A response without the count header still reaches the caller.
        Assert.NotNull(await byCount.Get("bare"));
    }

    [Fact]
    public async Task ExecuteRequestsShareTheFixedQuota()
    {
        // One clock shared with the server handler, so the arrival times of all requests can be
        // compared.
        var clock = Stopwatch.StartNew();
        var arrivals = new ConcurrentQueue<long>();
        using var server = new LoopbackServer(call =>
        {
            arrivals.Enqueue(clock.ElapsedMilliseconds);
            return call.Path == "/fail" ? new(404, "{\"Name\":\"missing\"}") : Ok();
        });
        var http = new HttpRequestWrapper(server.BaseUrl).AddRateLimiting(2, 1);

        // A 404 is returned to the caller as a response rather than as null or an exception, and
        // its JSON body still deserializes.
        Assert.Equal(HttpStatusCode.NotFound, (await http.ExecuteRequest(new RestRequest("fail"))).StatusCode);
        Assert.Equal("missing", (await http.ExecuteRequest<Item>(new RestRequest("fail"))).Name);

        var statuses = new ConcurrentBag<HttpStatusCode>();
        var names = new ConcurrentBag<string>();
        // Four requests then two more go through ExecuteRequests; the callback receives each
        // response, or each deserialized item in the typed form.
        await http.ExecuteRequests(new List<RestRequest> { new("a"), new("b"), new("c"), new("d") }, response => { statuses.Add(response.StatusCode); return Task.CompletedTask; });
        await http.ExecuteRequests<Item>(new List<RestRequest> { new("e"), new("f") }, item => { names.Add(item.Name); return Task.CompletedTask; });
        Assert.Equal(Enumerable.Repeat(HttpStatusCode.OK, 4), statuses);
        Assert.Equal(new[] { "n", "n" }, names);
        // However many run at once, no more than the quota of 2 reach the server within one wait.
        var times = arrivals.Order().ToList();
        Assert.Equal(8, times.Count);
        Assert.All(Enumerable.Range(0, times.Count - 2), i => Assert.True(times[i + 2] - times[i] >= 750, $"{times[i]} .. {times[i + 2]}"));

        // ExecuteRequests on a wrapper with no rate limiting throws even for an empty list.
        await Assert.ThrowsAsync<Exception>(() => new HttpRequestWrapper(server.BaseUrl).ExecuteRequests(new List<RestRequest>(), _ => Task.CompletedTask));
        var headerLimited = new HttpRequestWrapper(server.BaseUrl).AddRateLimiting("X-Remaining", 1);
        // The typed batch form throws for header-based limiting, even with nothing to send.
        await Assert.ThrowsAsync<Exception>(() => headerLimited.ExecuteRequests<Item>(new List<RestRequest>(), _ => Task.CompletedTask));
    }
}

/*
 * Wraps a RestSharp client for one base address, adding optional client-side rate limiting, OAuth2
 * client-credentials tokens and Activity tracing around each call. Setup is fluent: after
 * construction, callers add default headers, at most one AddRateLimiting overload and at most one
 * AddOAuthAuthentication, since a second call of either kind throws. Every request method follows
 * the same path. HandlePreRequest waits for or takes a rate-limit slot, then attaches a bearer
 * token, fetching a new one once 80 percent of its lifetime has passed. The call then executes,
 * and HandlePostRequest reads remaining-count and wait-time values from the response in the
 * header-based modes. The count, wait time, waiting flag and token are instance state shared by
 * all concurrent calls, so one instance paces every request sent through it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using LanriNia.Models.HttpRequestWrapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using RestSharp;

namespace LanriNia.Wrappers;

public class HttpRequestWrapper
{
    /// <summary>
    /// Shared by all request methods. Default headers added through the fluent methods land here,
    /// so they go on every request it sends but not on the token request, which uses its own
    /// client.
    /// </summary>
    private readonly RestClient Client;
    /// <summary>
    /// Static, so every instance reports spans under one source name. StartActivity returns null
    /// when no listener is attached, which is why every use below goes through the null-conditional
    /// operator.
    /// </summary>
    private static readonly ActivitySource ActivitySource = new("LanriNia.Wrappers.HttpRequestWrapper");
    private readonly ILogger<HttpRequestWrapper>? _logger;

    // Rate Limiting
    private bool RateLimited { get; set; }
    /// <summary>
    /// Selects which of the four AddRateLimiting modes applies; read by HandleRateLimiting,
    /// UpdateRateLimitValues and the ExecuteRequests guards.
    /// </summary>
    private HttpRequestWrapperRateLimitType RateLimitType { get; set; }
    /// <summary>
    /// Set only while a caller inside the lock is sleeping on an empty count, and read outside the
    /// lock by later callers to decide whether to sleep one period before queuing.
    /// </summary>
    private bool RateLimitCurrentlyWaiting;
    // Guards the check, wait and decrement of the remaining count across concurrent requests.
    private readonly object RateLimitLock = new();
    
    /* For Rate Limit Type RemainingRequestsHeaderCheck */
    private string RateLimitRemainingRequestsHeaderName { get; set; }
    /// <summary>
    /// Slots left before a wait. It is decremented locally only in the fixed-quota mode; the header
    /// modes overwrite it from each response.
    /// </summary>
    private int RateLimitRemainingRequests { get; set; }
    /// <summary>
    /// The fixed quota size, used to refill the count after each wait.
    /// </summary>
    private int InitialRateLimitRemainingRequests { get; set; }

    /* For Rate Limit Type RemainingRequestsHeaderCheckAndWaitTimeHeaderCheck */
    private string RateLimitWaitTimeHeaderName { get; set; }
    /// <summary>
    /// In seconds; both waits in HandleRateLimiting multiply it by 1000 for Task.Delay.
    /// </summary>
    private int RateLimitWaitTime { get; set; }
    

    /* For Rate Limit Type RemainingRequestsHeaderCheckAndExternalWaitHandler */
    private Func<RestResponse, int> RateLimitWaitTimeHandler { get; set; }
    
    // Authentication
    private bool AuthenticationEnabled { get; set; }
    /* OAuth2*/
    private bool OAuth2AuthenticationEnabled { get; set; }
    /// <summary>
    /// Client credentials and token endpoint settings from AddOAuthAuthentication; the id and
    /// secret are sent as a Basic header on every token request.
    /// </summary>
    private string OAuthClientId { get; set; }
    private string OAuthClientSecret { get; set; }
    private string OAuthScope { get; set; }
    private string OAuthTokenUrl { get; set; }
    private string OAuthRefreshTokenUrl { get; set; }
    private string OAuthGrantType { get; set; }
    /// <summary>
    /// Sent as the Bearer value on every request once authentication is enabled, and replaced each
    /// time a token is fetched.
    /// </summary>
    private string OAuthAccessToken { get; set; }
    /// <summary>
    /// Together with OAuthExpiresIn, the token lifetime in seconds, this gives OAuthRefreshAfter.
    /// </summary>
    private DateTime? OAuthFetchedTime { get; set; }
    private int? OAuthExpiresIn { get; set; }

    /// <summary>
    /// Refresh point at 80 percent of the token lifetime: a token with ExpiresIn 3600 is refreshed
    /// once 2880 seconds have passed since it was fetched, 720 seconds before it lapses.
    /// </summary>
    private DateTime? OAuthRefreshAfter
    {
        get
        {
            // With a null result, the lifted > comparison in HandleAuthentication is false, so no
            // refresh happens.
            if (OAuthFetchedTime == null)
            {
                return null;
            }
            else
            {
                // A missing lifetime counts as 0 seconds, which puts the refresh point at the
                // fetch time itself, so the next request fetches again.
                return OAuthFetchedTime.Value.AddSeconds(OAuthExpiresIn.GetValueOrDefault()  * 0.80);
            }
        }
    }

    public HttpRequestWrapper(string baseAddress, ILogger<HttpRequestWrapper>? logger = null, bool useClientFactory = false)
    {
        var options = new RestClientOptions(baseAddress);
        // The two nulls leave RestSharp's optional configuration callbacks unset; useClientFactory
        // is handed straight to RestSharp.
        Client = new RestClient(options, null, null, useClientFactory);
        
        _logger = logger;
        
        RateLimited = false;
        RateLimitRemainingRequestsHeaderName = "";
        // Starting at 1 lets the first request in a header-based mode pass before any header has
        // been read. Those modes never decrement it, so later values come only from responses.
        RateLimitRemainingRequests = 1;
        RateLimitWaitTimeHeaderName = "";
        RateLimitWaitTime = 0;
        // The default wait handler returns the current wait time; only AddRateLimiting option 4
        // replaces it.
        RateLimitWaitTimeHandler = (e) => RateLimitWaitTime;

        OAuth2AuthenticationEnabled = false;
        OAuthClientId = "";
        OAuthClientSecret = "";
        OAuthScope = "";
        OAuthTokenUrl = "";
        OAuthRefreshTokenUrl = "";
        OAuthAccessToken = "";

        // MinValue with a 0-second lifetime puts OAuthRefreshAfter at MinValue, so a token check
        // before the first fetch would always refresh.
        OAuthFetchedTime = DateTime.MinValue;
        OAuthExpiresIn = 0;
    }
    
    /// <summary>
    /// Returns this so setup calls chain. The header goes on the shared client and so reaches every
    /// request method's call.
    /// </summary>
    public HttpRequestWrapper AddDefaultHeader(string headerName, string value)
    {
        Client.AddDefaultHeader(headerName, value);

        return this;
    }

    /// <summary>
    /// Same as AddDefaultHeader, applied to each pair in the dictionary.
    /// </summary>
    public HttpRequestWrapper AddDefaultHeaders(Dictionary<string, string> headers)
    {
        Client.AddDefaultHeaders(headers);

        return this;
    }
    
    // Rate Limiting Option 1
    public HttpRequestWrapper AddRateLimiting(int initialRateLimitRemainingRequests, int initialRateLimitWaitTime)
    {
        // Fixed-quota mode takes both the request count and the wait in seconds from the caller
        // and reads nothing from responses. A second AddRateLimiting call of any overload throws
        // here, so only one mode is ever set.
        if (RateLimited)
        {
            throw new Exception("Rate limiting has already been added, cannot be added more than once.");
        }
        
        RateLimitRemainingRequests = initialRateLimitRemainingRequests;
        // Kept separately because RateLimitRemainingRequests counts down to 0, and the refill
        // needs the original size.
        InitialRateLimitRemainingRequests = initialRateLimitRemainingRequests;
        RateLimitWaitTime = initialRateLimitWaitTime;
        // This is the only mode ExecuteRequests accepts.
        RateLimitType = HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime;
        RateLimited = true;
        
        return this;
    }
    
    // Rate Limiting Option 2
    public HttpRequestWrapper AddRateLimiting(string rateLimitRemainingRequestsHeaderName, int initialRateLimitWaitTime)
    {
        // Header-count mode: remaining requests come from the named response header, while the
        // wait stays at the given number of seconds.
        if (RateLimited)
        {
            throw new Exception("Rate limiting has already been added, cannot be added more than once.");
        }
        
        RateLimitRemainingRequestsHeaderName = rateLimitRemainingRequestsHeaderName;
        RateLimitWaitTime = initialRateLimitWaitTime;
        RateLimitType = HttpRequestWrapperRateLimitType.RemainingRequestsHeaderCheck;
        RateLimited = true;

        return this;
    }
    
    // Rate Limiting Option 3
    public HttpRequestWrapper AddRateLimiting(string rateLimitRemainingRequestsHeaderName, int initialRateLimitWaitTime, string rateLimitWaitTimeHeaderName)
    {
        // Both values come from headers. The wait time stays at its constructor value of 0 until a
        // response carries the wait header.
        if (RateLimited)
        {
            throw new Exception("Rate limiting has already been added, cannot be added more than once.");
        }
        
        RateLimitRemainingRequestsHeaderName = rateLimitRemainingRequestsHeaderName;
        RateLimitWaitTimeHeaderName = rateLimitWaitTimeHeaderName;
        RateLimitType = HttpRequestWrapperRateLimitType.RemainingRequestsHeaderCheckAndWaitTimeHeaderCheck;
        RateLimited = true;

        return this;
    }
    
    // Rate Limiting Option 4
    public HttpRequestWrapper AddRateLimiting(string rateLimitRemainingRequestsHeaderName, Func<RestResponse, int> rateLimitWaitTimeHandler)
    {
        // The remaining count comes from the header; the wait, in seconds, comes from the handler,
        // which is called with every response.
        if (RateLimited)
        {
            throw new Exception("Rate limiting has already been added, cannot be added more than once.");
        }
        
        RateLimitRemainingRequestsHeaderName = rateLimitRemainingRequestsHeaderName;
        RateLimitWaitTimeHandler = rateLimitWaitTimeHandler;
        RateLimitType = HttpRequestWrapperRateLimitType.RemainingRequestsHeaderCheckAndExternalWaitHandler;
        RateLimited = true;

        return this;
    }
    
    // Authentication Option 1
    public HttpRequestWrapper AddOAuthAuthentication(string clientId, string clientSecret, string scope, string tokenUrl, string grantType = "client_credentials", string refreshTokenUrl = "")
    {
        // Only one authentication setup is allowed per instance; a second call throws before any
        // state changes.
        if (AuthenticationEnabled)
        {
            throw new Exception("Authentication has already been added, cannot be added more than once.");
        }
        
        AuthenticationEnabled = true;
        OAuth2AuthenticationEnabled = true;

        OAuthClientId = clientId;
        OAuthClientSecret = clientSecret;
        OAuthScope = scope;
        OAuthTokenUrl = tokenUrl;
        OAuthRefreshTokenUrl = refreshTokenUrl;
        OAuthGrantType = grantType;
        
        // Fetches the first token immediately, so bad credentials throw from this setup call
        // rather than from the first request. The fetch runs synchronously, so the returned task
        // has already completed.
        RetrieveOAuth2Token();

        _logger?.LogInformation("OAuth2 authentication enabled. Token will be refreshed at {RefreshTime}.", OAuthRefreshAfter);

        return this;
    }
    
    /// <summary>
    /// Runs synchronously and returns a completed task, so awaiting it adds no asynchrony. On
    /// success it replaces the fetch time, lifetime and token together.
    /// </summary>
    private Task RetrieveOAuth2Token()
    {
        using var activity = ActivitySource.StartActivity("RetrieveOAuth2Token", ActivityKind.Internal);
        _logger?.LogInformation("Retrieving new OAuth2 access token.");

        // A separate client with no base address and none of the default headers, so OAuthTokenUrl
        // is sent as the whole address. It is disposed when the method returns.
        using var client = new RestClient();
        var tokenRequest = new RestRequest(OAuthTokenUrl, Method.Post);
            
        tokenRequest.AddHeader("cache-control", "no-cache");
        tokenRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");

        // HTTP Basic credentials are the id and secret joined by a colon, UTF-8 encoded, then
        // Base64. For example, id a and secret b give the header value Basic YTpi.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{OAuthClientId}:{OAuthClientSecret}"));
            
        tokenRequest.AddHeader("Authorization", $"Basic {credentials}");
            
        // On a POST, GetOrPost parameters go into the form body, matching the urlencoded content
        // type set above.
        tokenRequest.AddParameter("grant_type", OAuthGrantType, ParameterType.GetOrPost);
        tokenRequest.AddParameter("scope", OAuthScope, ParameterType.GetOrPost);

        var tokenResponse = client.Execute(tokenRequest);

        // A non-success status logs the status and body, then throws; the stored token, fetch time
        // and lifetime stay unchanged.
        if (!tokenResponse.IsSuccessStatusCode)
        {
            _logger?.LogError("Failed to retrieve OAuth2 access token. Status code: {StatusCode}, Response content: {ResponseContent}", 
                tokenResponse.StatusCode, tokenResponse.Content);
            throw new Exception("Authentication failed");
        }
            
        var ans = JsonConvert.DeserializeObject<HttpRequestWrapperOAuthResponse>(tokenResponse.Content);

        // Local time, matching the DateTime.Now comparison in HandleAuthentication.
        OAuthFetchedTime = DateTime.Now;
        OAuthExpiresIn = ans.ExpiresIn;
        OAuthAccessToken = ans.AccessToken;

        _logger?.LogInformation("Successfully retrieved new OAuth2 access token, expires in {ExpiresIn} seconds.", ans.ExpiresIn);
        _logger?.LogInformation("Next token refresh scheduled at {RefreshTime}.", OAuthRefreshAfter);

        return Task.CompletedTask;
    }
    
    // HTTP Methods
    public async Task<RestResponse> Get(string endpoint)
    {
        try
        {
            var request = new RestRequest(endpoint, RestSharp.Method.Get);
            
            // Pre-request runs first, so any rate-limit wait and token refresh happen before
            // sending. Client.Execute blocks, so this method runs synchronously on the caller's
            // thread.
            await HandlePreRequest(request);
            var response = Client.Execute(request);
            // Post-request runs before the status check, so even a failed response updates the
            // header-based rate-limit values.
            await HandlePostRequest(response);

            // A non-success status becomes an exception, so the catch below handles it the same
            // way as a transport failure.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }

            return response;
        }
        catch (Exception e)
        {
            // Every failure, including a non-success status, reaches the caller as null instead of
            // an exception, and the exception is not logged.
            return null;
        }
    }
        
    public async Task<RestResponse> Get(string endpoint, Dictionary<string, string> queryParameters)
    {
        try
        {
            var request = new RestRequest(endpoint, RestSharp.Method.Get);

            // A null queryParameters throws in this loop, which the catch turns into a null
            // result. Each pair becomes one query string entry.
            foreach (var queryParameter in queryParameters)
            {
                request.AddQueryParameter(queryParameter.Key, queryParameter.Value);
            }
            
            await HandlePreRequest(request);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return response;
        }
        catch (Exception e)
        {
            return null;
        }
    }
    
    public async Task<T> Get<T>(string endpoint)
    {
        try
        {
            var request = new RestRequest(endpoint, RestSharp.Method.Get);
            
            await HandlePreRequest(request);
            var response = Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            // The body is parsed as JSON into T. Invalid JSON throws into the catch, which returns
            // default(T), so for value types a failed call looks the same as a real zero.
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
        catch (Exception e)
        {
            return default(T);
        }
    }

    public async Task<T> Get<T>(string endpoint, Dictionary<string, string> queryParameters)
    {
        try
        {
            var request = new RestSharp.RestRequest(endpoint, RestSharp.Method.Get);

            foreach (var queryParameter in queryParameters)
            {
                request.AddQueryParameter(queryParameter.Key, queryParameter.Value);
            }
            
            await HandlePreRequest(request);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
        catch (Exception e)
        {
            // Same failure rule as the other Get overloads: default(T) instead of an exception.
            return default(T);
        }
    }
    
    public async Task<RestResponse> Post(string endpoint, string content, Dictionary<string, string>? queryParameters = null)
    {
        try
        {
            var request = new RestSharp.RestRequest(endpoint, RestSharp.Method.Post);

            // Unlike Get, query parameters are optional here, and null skips the loop.
            if (queryParameters != null)
            {
                foreach (var queryParameter in queryParameters)
                {
                    request.AddQueryParameter(queryParameter.Key, queryParameter.Value);
                }
            }
            
            await HandlePreRequest(request);
            request.AddBody(content);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return response;
        }
        catch (Exception e)
        {
            // Unlike Get, Put and Patch, failures propagate to the caller, including the
            // non-success exception built above.
            throw e;
        }
    }
    
    public async Task<T> Post<T>(string endpoint, string content, Dictionary<string, string>? queryParameters = null)
    {
        try
        {
            var request = new RestSharp.RestRequest(endpoint, RestSharp.Method.Post);

            if (queryParameters != null)
            {
                foreach (var queryParameter in queryParameters)
                {
                    request.AddQueryParameter(queryParameter.Key, queryParameter.Value);
                }
            }
            
            await HandlePreRequest(request);
            request.AddBody(content);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            // Non-success statuses throw before parsing, so T is only built from a success body; a
            // parse failure also propagates.
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    
    public async Task<RestResponse> Put(string endpoint, string content)
    {
        try
        {
            var request = new RestSharp.RestRequest(endpoint, RestSharp.Method.Put);
            
            await HandlePreRequest(request);
            request.AddBody(content);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return response;
        }
        catch (Exception e)
        {
            // Failures return null, as in Get.
            return null;
        }
    }
    
    public async Task<T> Put<T>(string endpoint, string content)
    {
        try
        {
            var request = new RestSharp.RestRequest(endpoint, RestSharp.Method.Put);
            
            await HandlePreRequest(request);
            request.AddBody(content);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
        catch (Exception e)
        {
            // Failures, including parse errors, return default(T).
            return default(T);
        }
    }
    
    public async Task<RestResponse> Patch(string endpoint, string content)
    {
        try
        {
            var request = new RestRequest(endpoint, RestSharp.Method.Patch);
            
            await HandlePreRequest(request);
            request.AddBody(content);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return response;
        }
        catch (Exception e)
        {
            // Failures return null, as in Get and Put.
            return null;
        }
    }
    
    public async Task<T> Patch<T>(string endpoint, string content)
    {
        try
        {
            var request = new RestRequest(endpoint, RestSharp.Method.Patch);
            
            await HandlePreRequest(request);
            request.AddBody(content);
            var response =  Client.Execute(request);
            await HandlePostRequest(response);
            
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Response was not succesful. Error: {response.StatusCode} /// {response.Content}");
            }
            
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
        catch (Exception e)
        {
            // Failures, including parse errors, return default(T).
            return default(T);
        }
    }

    // Low level methods
    public async Task<RestResponse> ExecuteRequest(RestRequest request)
    {
        // Each call gets its own span; the pre-request spans started inside nest under it while
        // listeners are attached.
        using var activity = ActivitySource.StartActivity("ExecuteRequest", ActivityKind.Internal);

        try
        {
            activity?.SetTag("http.request.method", request.Method.ToString().ToUpperInvariant());
            // Tag names follow the OpenTelemetry HTTP semantic conventions. The URL comes from
            // GetRequestUrl, not from RestSharp's own URL building.
            activity?.SetTag("url.full", GetRequestUrl(request));
            await HandlePreRequest(request);
            // The method blocks on ExecuteAsync, so it completes synchronously like the others. A
            // non-success status is returned, not thrown, and only marks the span as Error.
            var response = Client.ExecuteAsync(request).GetAwaiter().GetResult();
            await HandlePostRequest(response);
            activity?.SetTag("http.response.status_code", (int)response.StatusCode);
            activity?.SetStatus(
                response.IsSuccessStatusCode ? ActivityStatusCode.Ok : ActivityStatusCode.Error,
                response.StatusDescription);

            return response;
        }
        catch (Exception e)
        {
            // Any exception, including a token fetch that throws during pre-request, marks the
            // span as failed and yields null.
            activity?.SetStatus(ActivityStatusCode.Error, e.Message);
            activity?.SetTag("exception.type", e.GetType().FullName);
            activity?.SetTag("exception.message", e.Message);
            return null;
        }
    }

    public async Task<T> ExecuteRequest<T>(RestRequest request)
    {
        using var activity = ActivitySource.StartActivity("ExecuteRequest", ActivityKind.Internal);

        try
        {
            activity?.SetTag("http.request.method", request.Method.ToString().ToUpperInvariant());
            activity?.SetTag("url.full", GetRequestUrl(request));
            await HandlePreRequest(request);
            var response = Client.ExecuteAsync(request).GetAwaiter().GetResult();
            await HandlePostRequest(response);
            activity?.SetTag("http.response.status_code", (int)response.StatusCode);
            activity?.SetStatus(
                response.IsSuccessStatusCode ? ActivityStatusCode.Ok : ActivityStatusCode.Error,
                response.StatusDescription);

            // Content is parsed whatever the status, so an error body that fits T still comes back
            // as a value.
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
        catch (Exception e)
        {
            activity?.SetStatus(ActivityStatusCode.Error, e.Message);
            activity?.SetTag("exception.type", e.GetType().FullName);
            activity?.SetTag("exception.message", e.Message);
            return default(T);
        }
    }

    public async Task ExecuteRequests(List<RestRequest> requests, Func<RestResponse, Task> callbackAction)
    {
        // Only the fixed-quota mode is allowed, because it is the only one that counts down
        // locally before responses arrive. The None check only changes the error message.
        if (RateLimitType == HttpRequestWrapperRateLimitType.None)
        {
            throw new Exception($"No rate limit configured, must be configured with the {HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime} rate limit type.");
        }
        
        if (RateLimitType != HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime)
        {
            throw new Exception($"Incorrect rate limit configured, only supports the {HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime} rate limit type.");
        }

        var tasks = new List<Task>();

        // Every request starts at once on the thread pool, and pacing comes only from
        // HandleRateLimiting's shared lock and counter. With quota 3 and a 10-second wait, 7
        // requests go out roughly as 3, then 3 more after 10 seconds, then 1 after another 10.
        foreach (var request in requests)
        {
            tasks.Add(Task.Run(async () =>
            {
                // Each callback runs on its request's pool thread as soon as that response
                // arrives, and gets null when ExecuteRequest failed. The callback's task is
                // blocked on, so its exceptions fault this task.
                callbackAction(await ExecuteRequest(request)).GetAwaiter().GetResult();
            }));
        }

        // Waits for every request and callback; if any faulted, WhenAll throws after all have
        // finished.
        await Task.WhenAll(tasks);
    }
    
    public async Task ExecuteRequests<T>(List<RestRequest> requests, Func<T, Task> callbackAction)
    {
        if (RateLimitType == HttpRequestWrapperRateLimitType.None)
        {
            throw new Exception($"No rate limit configured, must be configured with the {HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime} rate limit type.");
        }
        
        if (RateLimitType != HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime)
        {
            throw new Exception($"Incorrect rate limit configured, only supports the {HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime} rate limit type.");
        }

        var tasks = new List<Task>();

        foreach (var request in requests)
        {
            // Same flow with ExecuteRequest<T>, so callbacks get default(T) on failure or on a
            // parse error.
            tasks.Add(Task.Run(() => callbackAction(ExecuteRequest<T>(request).GetAwaiter().GetResult())));
        }

        await Task.WhenAll(tasks);
    }

    private string GetRequestUrl(RestRequest request)
    {
        var baseUrl = Client.Options.BaseUrl;
        // Used only for the log line and the url.full tag. Uri combining follows
        // relative-reference rules: with a base path ending in /v1/, resource items gives
        // …/v1/items, but /items replaces the path, and a base without a trailing slash drops its
        // last segment.
        return baseUrl == null ? request.Resource : new Uri(baseUrl, request.Resource).ToString();
    }
    
    private async Task HandlePreRequest(RestRequest request)
    {
        using var activity = ActivitySource.StartActivity("HandlePreRequest", ActivityKind.Internal);
        _logger?.LogInformation("Handling pre-request logic for request to {Url}.", GetRequestUrl(request));
        
        // Rate limiting comes before authentication, so token expiry is checked after any wait
        // rather than before a sleep that could outlast it.
        if (RateLimited)
        {
            await HandleRateLimiting();
        }
        
        if (AuthenticationEnabled)
        {
            await HandleAuthentication(request);
        }
    }
    
    private async Task HandlePostRequest(RestResponse response)
    {
        // Runs for every response, success or not.
        if (RateLimited)
        {
            await UpdateRateLimitValues(response);
        }
    }
    
    private async Task HandleAuthentication(RestRequest request)
    {
        using var activity = ActivitySource.StartActivity("HandleAuthentication", ActivityKind.Internal);

        if (OAuth2AuthenticationEnabled)
        {
            // Refreshes once DateTime.Now passes the 80 percent point. A failed fetch throws from
            // here, and the request is not sent.
            if (DateTime.Now > OAuthRefreshAfter)
            {
                await RetrieveOAuth2Token();
            }
            
            // Added per request rather than as a default header, so a refreshed token takes effect
            // on the very next request.
            request.AddHeader("Authorization", $"Bearer {OAuthAccessToken}");
        }
    }
    
    private async Task HandleRateLimiting()
    {
        using var activity = ActivitySource.StartActivity("HandleRateLimiting", ActivityKind.Internal);
        // Repeats HandlePreRequest's check, so a call without rate limiting returns at once.
        if (!RateLimited)
        {
            return;
        }
        
        // Callers arriving while another caller holds the wait sleep for one full wait period. Then
        // the fixed quota's callers take their turn at the counter below, and the others go ahead.
        if (RateLimitCurrentlyWaiting)
        {
            await Task.Delay(RateLimitWaitTime * 1000);
            if (RateLimitType != HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime)
                return;
        }

        // One caller at a time checks and takes from the count, so concurrent requests can't take
        // the same slot.
        lock (RateLimitLock)
        {
            if (RateLimitRemainingRequests == 0)
            {
                RateLimitCurrentlyWaiting = true;
                // The method blocks on Task.Delay while holding the lock, because a lock body
                // cannot contain await. Every other caller therefore queues on the lock for the
                // whole wait.
                Task.Delay(RateLimitWaitTime * 1000).GetAwaiter().GetResult();
                RateLimitCurrentlyWaiting = false;
            
                // Only the fixed quota refills itself after waiting, less the slot this request takes;
                // the header-based types get their next count from the following response.
                if (RateLimitType == HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime)
                {
                    // With quota 5, the count becomes 4 after the wait. With quota 0, Math.Max
                    // keeps it at 0, so every request waits a full period.
                    RateLimitRemainingRequests = Math.Max(InitialRateLimitRemainingRequests - 1, 0);
                }
            }
            else
            {
                if (RateLimitType == HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime)
                {
                    // Header modes leave the count unchanged here; the next response sets it.
                    RateLimitRemainingRequests--;
                }
            }
        }
    }
    
    private Task UpdateRateLimitValues(RestResponse response)
    {
        if (!RateLimited)
        {
            return Task.CompletedTask;
        }
        
        switch (RateLimitType)
        {
            // None and the fixed quota change nothing here, because the fixed quota is counted
            // only in HandleRateLimiting.
            case HttpRequestWrapperRateLimitType.None:
                break;
            case HttpRequestWrapperRateLimitType.PredeterminedRemainingRequestsAndWaitTime:
                return Task.CompletedTask;
            case HttpRequestWrapperRateLimitType.RemainingRequestsHeaderCheck:
                // Header names match without regard to case. A value that is not an integer, or a
                // response without the header, sets the count to 0, so the next request waits first.
                if (int.TryParse(response.Headers?.FirstOrDefault(x => x.Name.ToLower() == RateLimitRemainingRequestsHeaderName.ToLower())?.Value, out var remainingRequests))
                {
                    RateLimitRemainingRequests = remainingRequests;
                }
                else
                {
                    RateLimitRemainingRequests = 0;
                }
                break;
            // Example: headers giving remaining 0 and wait 30 make the next request hold the lock
            // for 30 seconds and then send. The count stays 0 until that request's own response
            // sets a new one.
            case HttpRequestWrapperRateLimitType.RemainingRequestsHeaderCheckAndWaitTimeHeaderCheck:
                if (int.TryParse(response.Headers?.FirstOrDefault(x => x.Name.ToLower() == RateLimitRemainingRequestsHeaderName.ToLower())?.Value, out var headerRemainingRequests))
                {
                    RateLimitRemainingRequests = headerRemainingRequests;
                }
                else
                {
                    RateLimitRemainingRequests = 0;
                }

                // A missing or non-integer wait header gives 0 seconds, so the next empty-count
                // wait passes at once.
                if (int.TryParse(response.Headers?.FirstOrDefault(x => x.Name.ToLower() == RateLimitWaitTimeHeaderName.ToLower())?.Value, out var waitTime))
                {
                    RateLimitWaitTime = waitTime;
                }
                else
                {
                    RateLimitWaitTime = 0;
                }
                break;
            case HttpRequestWrapperRateLimitType.RemainingRequestsHeaderCheckAndExternalWaitHandler:
                if (int.TryParse(response.Headers?.FirstOrDefault(x => x.Name.ToLower() == RateLimitRemainingRequestsHeaderName.ToLower())?.Value, out var handlerRemainingRequests))
                {
                    RateLimitRemainingRequests = handlerRemainingRequests;
                }
                else
                {
                    RateLimitRemainingRequests = 0;
                }

                // The handler runs on every response, not only when the count runs out, and its
                // result in seconds replaces the wait used at both wait points. If it throws, the
                // exception reaches the calling method's catch.
                RateLimitWaitTime = RateLimitWaitTimeHandler(response);
                break;
        }
        
        return Task.CompletedTask;
    }
}

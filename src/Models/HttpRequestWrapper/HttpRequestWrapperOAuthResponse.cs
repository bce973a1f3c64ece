/*
 * Holds an OAuth token response parsed with Newtonsoft.Json, mapping the snake_case JSON names
 * onto properties. A missing expires_in leaves ExpiresIn at 0.
 */
using Newtonsoft.Json;
#nullable enable

namespace LanriNia.Models.HttpRequestWrapper;

public class HttpRequestWrapperOAuthResponse
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }
    [JsonProperty("scope")]
    public string? Scope { get; set; }
    [JsonProperty("token_type")]
    public string? TokenType { get; set; }
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }
}

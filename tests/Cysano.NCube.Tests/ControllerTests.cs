/*
 * Drives the hosted app over HTTP through the shared Host fixture and checks the controllers' JSON
 * envelope, response compression, per-route request counting, and the JWT, Basic and cookie
 * sign-in paths. All tests here share one host, so a test that flips a global setting puts it back
 * in finally.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Cysano.NCube.Diagnostics;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using NewLife.Common;
using NewLife.Configuration;
using NewLife.Cube;
using NewLife.Reflection;
using Xunit;

namespace Cysano.NCube.Tests;

/// <summary>
/// Tests in one xUnit collection share the fixture and do not run in parallel, which keeps the
/// shared settings from racing.
/// </summary>
[Collection("Host")]
public class ControllerTests(HostFixture host)
{
    /// <summary>
    /// GetStringAsync throws on a non-success status, so each caller also requires a 2xx answer.
    /// </summary>
    private static async Task<JsonElement> GetJson(HttpClient client, String url)
        => JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    [Fact]
    public async Task Info_answers_system_info_with_the_state()
    {
        // The state value in the query is expected back in data.state, and data.name is expected
        // to equal the entry assembly's name.
        var json = await GetJson(host.CreateClient(), "/Cysano/Info?state=x1");

        Assert.Equal(0, json.GetProperty("code").GetInt32());
        Assert.Equal("x1", json.GetProperty("data").GetProperty("state").GetString());
        Assert.Equal(AssemblyX.Entry?.Name, json.GetProperty("data").GetProperty("name").GetString());
    }

    [Fact]
    public async Task Apis_lists_each_action_once()
    {
        var apis = (await GetJson(host.CreateClient(), "/Cysano/Apis")).EnumerateArray().Select(e => e.GetString()).ToList();

        // Given an expected value, Assert.Single passes only if exactly one element equals it, so
        // a listing that holds the action twice fails.
        Assert.Single(apis, "GET Cysano/Info(String state)");
        Assert.Contains("GET Cysano/Apis()", apis);
    }

    [Fact]
    public async Task An_action_error_is_answered_as_json()
    {
        // A throwing action is expected to answer as JSON with a nonzero code and the exception's
        // message.
        var json = await GetJson(host.CreateClient(), "/Probe/Fail");

        Assert.NotEqual(0, json.GetProperty("code").GetInt32());
        Assert.Equal("boom", json.GetProperty("message").GetString());
    }

    [Theory]
    [InlineData("br")]
    [InlineData("gzip")]
    public async Task Json_is_compressed_as_the_request_accepts(String encoding)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/Cysano/Apis");
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue(encoding));

        var response = await host.CreateClient().SendAsync(request);

        // Exactly one content encoding is expected, equal to the one requested.
        Assert.Equal(encoding, Assert.Single(response.Content.Headers.ContentEncoding));
        // Not over HTTPS, where a compressed page's length could leak its secrets.
        Assert.False(host.Services.GetRequiredService<IOptions<ResponseCompressionOptions>>().Value.EnableForHttps);
    }

    [Fact]
    public async Task Request_activity_is_counted_by_route_only_when_enabled()
    {
        var tracker = host.Services.GetRequiredService<RequestActivityTracker>();
        var client = host.CreateClient();
        try
        {
            // The first capture clears earlier counts, so only the two requests that follow are
            // counted.
            Config<DHSetting>.Current.EnableRequestActivityTracking = true;
            tracker.CaptureSnapshot();
            await client.GetAsync("/Cysano/Info/42");
            await client.GetAsync("/Cysano/Info/43");

            // 42 and 43 both become {id}, which gives one route with a count of 2.
            var route = Assert.Single(tracker.CaptureSnapshot().RecentRouteSummaries);
            Assert.Equal("GET /Cysano/Info/{id}", route.RouteKey);
            Assert.Equal(2, route.RequestCount);

            Config<DHSetting>.Current.EnableRequestActivityTracking = false;
            await client.GetAsync("/Cysano/Info/44");
            // With tracking off, the request for 44 is not recorded.
            Assert.Empty(tracker.CaptureSnapshot().RecentRouteSummaries);
        }
        finally
        {
            // The setting is shared by the whole host, so it is turned off even when an assert
            // fails.
            Config<DHSetting>.Current.EnableRequestActivityTracking = false;
        }
    }

    [Fact]
    public async Task Jwt_policy_needs_a_valid_bearer_token()
    {
        var jwt = Config<DHSetting>.Current.JwtOptions;
        // Builds an HS256 token with the configured issuer and audience, valid from one hour
        // before its expiry.
        String Token(String secret, DateTime expires) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([new Claim(ClaimTypes.Name, "jwtuser")]),
            Issuer = jwt.Issuer,
            Audience = jwt.Audience,
            NotBefore = expires.AddHours(-1),
            Expires = expires,
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256),
        });
        async Task<HttpStatusCode> Get(String? token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/JwtProbe/Hello");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (await host.CreateClient().SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Unauthorized, await Get(null));
        Assert.Equal(HttpStatusCode.OK, await Get(Token(jwt.Secret, DateTime.UtcNow.AddMinutes(10))));
        // The forty-character key is long enough for HMAC-SHA256, so only the key differs from the
        // valid case.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(Token(new String('k', 40), DateTime.UtcNow.AddMinutes(10))));
        // Ten minutes past expiry lies beyond the library's default five-minute clock skew.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(Token(jwt.Secret, DateTime.UtcNow.AddMinutes(-10))));
    }

    [Fact]
    public async Task Basic_checks_name_and_password_and_cookie_redirects_to_login()
    {
        // The user store is static, and adding the same name again replaces that entry.
        ManageProvider.AddUser("basicuser", "secret");
        // Redirects are not followed, so the 302 and its Location can be read.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(host.Address) };
        async Task<HttpResponseMessage> Get(String url, String credentials)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return await client.SendAsync(request);
        }

        Assert.Equal("basicuser", await (await Get("/Probe/Basic", "basicuser:secret")).Content.ReadAsStringAsync());

        var denied = await Get("/Probe/Basic", "basicuser:wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
        // The realm is expected to be the configured system name.
        Assert.Equal($"Basic realm=\"{Config<SysConfig>.Current.Name}\"", denied.Headers.WwwAuthenticate.ToString());

        using var scope = host.Services.CreateScope();
        // A context without an Authorization header gives None, not a failure.
        var result = await new DefaultHttpContext { RequestServices = scope.ServiceProvider }.AuthenticateAsync("Basic");
        Assert.True(result.None);

        // Without credentials, the cookie-protected action redirects to /Login.
        var redirect = await client.GetAsync("/Probe/Cookie");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal("/Login", redirect.Headers.Location!.AbsolutePath);
    }
}

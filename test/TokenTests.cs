/*
 * These tests check how the host turns Core-signed tokens into principals, permissions and
 * features. Request tests send tokens from the fixture's Core and read only the status. Mapping
 * tests call ModuleTokenAuthenticationHandler.Map on unsigned JsonWebTokens built from
 * Core.Claims, so only the claim rules apply, not signature, issuer or lifetime. The last test
 * runs the permission and feature value providers on a mapped principal and on a copy of its
 * claims under another authentication type.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Features;
using Volo.Abp.Security.Claims;
using Welrivel.Fingate.ModuleHost.Authentication;
using Welrivel.Fingate.Modules;

namespace Welrivel.Fingate.ModuleHost.Tests;

public class TokenTests(Fixture fixture) : IClassFixture<Fixture>
{
    /// <summary>
    /// The module the mapping tests pass to Map; one test copies it with HasSessionApi off.
    /// </summary>
    private static readonly FinGateModuleDescriptor Example = new("Example", new Version(1, 0), true);
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Defaults to a GET of api/example/me.
    /// </summary>
    private async Task<HttpStatusCode> StatusAsync(string? token, string path = "api/example/me", HttpMethod? method = null) =>
        (await fixture.Host.As(token).SendAsync(new HttpRequestMessage(method ?? HttpMethod.Get, path))).StatusCode;

    [Fact]
    public async Task Admin_and_integration_tokens_reach_me_in_their_tenant_with_the_feature_on()
    {
        foreach (var subType in new[] { "admin", "integration" })
        {
            // The me endpoint reports the token's tenant and subject type, and shows the example
            // feature as enabled.
            var me = await fixture.Host.As(await fixture.Core.TokenAsync(subType)).GetFromJsonAsync<JsonElement>("api/example/me");
            Assert.Equal(Host.Tenant, me.GetProperty("tenantId").GetString());
            Assert.Equal(subType, me.GetProperty("subjectType").GetString());
            Assert.True(me.GetProperty("exampleEnabled").GetBoolean());
        }
    }

    [Fact]
    public async Task Tokens_that_fail_validation_get_401()
    {
        // Reads the kid Core currently publishes, so the HMAC key below can carry the same kid.
        var kid = JsonDocument.Parse(await new HttpClient().GetStringAsync(fixture.Core.Url + "/.well-known/jwks.json"))
            .RootElement.GetProperty("keys")[0].GetProperty("kid").GetString();
        var foreignKey = new ECDsaSecurityKey(ECDsa.Create(ECCurve.NamedCurves.nistP256)) { KeyId = "unknown" };
        // A symmetric key with Core's own kid, used to check that the kid alone does not let an
        // HS256 token through.
        var hmac = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32)) { KeyId = kid };
        // Signs outside Core with the correct issuer and audience and an exp five minutes ahead,
        // so only the key or algorithm is wrong.
        string Forge(SecurityKey key, string algorithm) => new JsonWebTokenHandler().CreateToken(
            JsonSerializer.Serialize(Core.Claims("admin", ("iss", "fingate-core"), ("exp", Now + 300))), new SigningCredentials(key, algorithm));

        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(null));
        // The tokens fail for one reason each: not a JWT, unknown key, HMAC algorithm, other
        // audience, expired 120 seconds ago, other issuer, and a permission from another module.
        foreach (var token in new[]
        {
            "not.a.token",
            Forge(foreignKey, SecurityAlgorithms.EcdsaSha256),
            Forge(hmac, SecurityAlgorithms.HmacSha256),
            await fixture.Core.TokenAsync("admin", ("aud", "fingate-module:Other")),
            await fixture.Core.TokenAsync("admin", ("lifetime", -120)),
            await fixture.Core.TokenAsync("admin", ("iss", "someone-else")),
            await fixture.Core.TokenAsync("admin", ("perms", new[] { "Other.Read" })),
        })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(token));
        }
    }

    [Fact]
    public async Task A_new_Core_key_is_fetched_for_its_unknown_kid_but_never_sooner_than_the_floor()
    {
        // The restarted Core signs with a new key whose kid is not in the host's fetched JWKS.
        await fixture.Core.RestartAsync();
        var token = await fixture.Core.TokenAsync("admin");
        // Waiting past the one-second floor set by Host lets the unknown kid trigger a refetch, so
        // the token is accepted.
        await Task.Delay(1100);
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(token));

        var fetches = fixture.Core.JwksFetches;
        var unknown = new JsonWebTokenHandler().CreateToken(JsonSerializer.Serialize(Core.Claims("admin")),
            new SigningCredentials(new ECDsaSecurityKey(ECDsa.Create(ECCurve.NamedCurves.nistP256)) { KeyId = "unknown" }, SecurityAlgorithms.EcdsaSha256));
        // Three requests with a kid Core never publishes cause at most one fetch, since the floor
        // limits how often the JWKS is fetched.
        for (var i = 0; i < 3; i++) Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(unknown));
        Assert.True(fixture.Core.JwksFetches - fetches <= 1);
    }

    [Fact]
    public async Task Permissions_and_the_system_policy_decide_read_and_purge()
    {
        // The system token's sub is "core", not a GUID, which the system subject type accepts.
        var reader = await fixture.Core.TokenAsync("admin", ("perms", new[] { "Example.Read" }));
        var system = await fixture.Core.TokenAsync("system", ("sub", "core"));
        var purge = $"api/example/tenants/{Host.Tenant}/files";
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(reader, "api/example/read"));
        // An admin without Example.Read gets 403 on read, and an admin token gets 403 on the
        // purge, which the system token passes.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(await fixture.Core.TokenAsync("admin"), "api/example/read"));
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(system, purge, HttpMethod.Delete));
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(await fixture.Core.TokenAsync("admin"), purge, HttpMethod.Delete));
    }

    [Fact]
    public async Task Session_tokens_need_empty_perms_and_a_live_session()
    {
        (string, object)[] session = [("session_version", 1), ("session_scope", "pay"), ("session_jti", "j1"), ("session_exp", Now + 60)];
        // A session token with all four session claims and empty perms is accepted.
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(await fixture.Core.TokenAsync("session", session)));
        // Adding any permission, or a session_exp in the past, turns the same token into 401, so
        // the refusal happens at authentication.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(await fixture.Core.TokenAsync("session", [.. session, ("perms", new[] { "Example.Read" })])));
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(await fixture.Core.TokenAsync("session", [.. session, ("session_exp", Now - 1)])));
    }

    /// <summary>
    /// Builds an unsigned token from Core.Claims with the overrides and maps it for Example; null
    /// means the claims are refused.
    /// </summary>
    private static ClaimsPrincipal? Map(string subType, params (string, object)[] more) => ModuleTokenAuthenticationHandler.Map(
        new JsonWebToken(new JsonWebTokenHandler().CreateToken(JsonSerializer.Serialize(Core.Claims(subType, more)))), Example);

    [Fact]
    public void Claim_mapping_admits_each_subject_type_only_in_its_form()
    {
        Assert.NotNull(Map("admin"));
        // Admin and integration subjects need a GUID sub, while system accepts "core" but no
        // permissions, and an unknown subject type is refused.
        Assert.Null(Map("admin", ("sub", "not-a-guid")));
        Assert.Null(Map("integration", ("sub", "not-a-guid")));
        Assert.NotNull(Map("system", ("sub", "core")));
        Assert.Null(Map("system", ("perms", new[] { "Example.Read" })));
        Assert.Null(Map("robot"));
        Assert.Null(Map("admin", ("tid", Guid.Empty.ToString())));
        // The same session claims that map below are refused for a module whose descriptor has
        // HasSessionApi turned off.
        Assert.Null(ModuleTokenAuthenticationHandler.Map(new JsonWebToken(new JsonWebTokenHandler().CreateToken(
            JsonSerializer.Serialize(Core.Claims("session", ("session_version", 1), ("session_scope", "s"), ("session_jti", "j"), ("session_exp", Now + 60))))),
            Example with { HasSessionApi = false }));
        // session_version is copied as text into its own claim, and version 0 refuses the token.
        Assert.Equal("1", Map("session", ("session_version", 1), ("session_scope", "s"), ("session_jti", "j"), ("session_exp", Now + 60))!
            .FindFirst("fingate.session_version")?.Value);
        Assert.Null(Map("session", ("session_version", 0), ("session_scope", "s"), ("session_jti", "j"), ("session_exp", Now + 60)));
    }

    [Fact]
    public void Claim_mapping_keeps_step_up_end_user_admission_and_permissions_by_their_rules()
    {
        // An admin keeps the step-up level when a max age is given. step_up_until equal to now
        // drops every step-up claim without refusing the token, and integration subjects get no
        // step-up claims at all.
        Assert.Equal("mfa", Map("admin", ("step_up_acr", "mfa"), ("step_up_max_age", 30))!.FindFirst(ModuleTokenClaimTypes.StepUpLevel)?.Value);
        Assert.False(Map("admin", ("step_up_acr", "mfa"), ("step_up_until", Now))!.HasClaim(c => c.Type.StartsWith("fingate.step_up")));
        Assert.False(Map("integration", ("step_up_acr", "mfa"), ("step_up_max_age", 30))!.HasClaim(c => c.Type.StartsWith("fingate.step_up")));
        // End-user claims are kept only when both source and id are present; with the source
        // alone, none are kept.
        Assert.Equal("u1", Map("integration", ("end_user_source", "bank"), ("end_user_id", "u1"))!.FindFirst("fingate.end_user_id")?.Value);
        Assert.False(Map("integration", ("end_user_source", "bank"))!.HasClaim(c => c.Type.StartsWith("fingate.end_user")));
        // An admission value is kept only when it parses as a GUID, and otherwise it is dropped
        // without refusing the token.
        Assert.False(Map("admin", ("admission", "not-a-guid"))!.HasClaim(c => c.Type == "fingate.admission"));
        Assert.True(Map("admin", ("admission", Host.Tenant))!.HasClaim("fingate.admission", Host.Tenant));
        Assert.True(Map("admin", ("perms", new[] { "Example.Read" }))!.HasClaim(ModuleTokenClaimTypes.Permission, "Example.Read"));
        // ExampleX.Read lacks the Example. prefix, and one such permission refuses the whole
        // token, not just that entry.
        Assert.Null(Map("admin", ("perms", new[] { "Example.Read", "ExampleX.Read" })));
    }

    /// <summary>
    /// Hands a fixed principal to the feature provider.
    /// </summary>
    private sealed class PrincipalAccessor(ClaimsPrincipal? principal) : ICurrentPrincipalAccessor
    {
        public ClaimsPrincipal? Principal { get; } = principal;
    }

    [Fact]
    public async Task Providers_answer_only_for_module_token_principals()
    {
        var token = Map("admin", ("perms", new[] { "Example.Read" }))!;
        // The same claims under the Cookies authentication type, to show the providers answer only
        // for the module token's authentication type.
        var other = new ClaimsPrincipal(new ClaimsIdentity(token.Claims, "Cookies"));
        var permissions = new ModuleTokenPermissionValueProvider(new NullPermissionStore());
        // Blocks on the task with Result, since the test is checking a single synchronous outcome.
        PermissionGrantResult Check(ClaimsPrincipal principal, string name) =>
            permissions.CheckAsync(new PermissionValueCheckContext(new PermissionDefinition(name), principal)).Result;
        Assert.Equal(PermissionGrantResult.Granted, Check(token, "Example.Read"));
        // A permission the token lacks gives Undefined, not Prohibited, which in ABP leaves the
        // decision to other providers.
        Assert.Equal(PermissionGrantResult.Undefined, Check(token, "Example.Write"));
        Assert.Equal(PermissionGrantResult.Undefined, Check(other, "Example.Read"));

        // With Example registered, its Enabled feature reads "true" for a module token, while
        // another module's feature and a non-token principal get null.
        var modules = Options.Create(new FinGateModuleOptions { Modules = { Example } });
        Task<string?> Feature(ClaimsPrincipal? principal, string name) => new ModuleTokenFeatureValueProvider(new NullFeatureStore(), new PrincipalAccessor(principal), modules)
            .GetOrNullAsync(new FeatureDefinition(name));
        Assert.Equal("true", await Feature(token, "Example.Enabled"));
        Assert.Null(await Feature(token, "Other.Enabled"));
        Assert.Null(await Feature(other, "Example.Enabled"));
    }
}

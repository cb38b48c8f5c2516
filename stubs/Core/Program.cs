// Stand-in for FinGate Core, which is not part of this repository: publishes a fresh EC P-256 key as a JWKS and signs
// the claims posted to /tokens with it (ES256, issuer "fingate-core"), so module tokens can be had on this machine.
using System;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace FinGate.Core.StandIn
{
    public static class CoreStandIn
    {
        public const string Issuer = "fingate-core";

        public static Task Main(string[] args) => Build(args).RunAsync();

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var key = new ECDsaSecurityKey(ECDsa.Create(ECCurve.NamedCurves.nistP256)) { KeyId = Guid.NewGuid().ToString("N") };
            var jwk = JsonWebKeyConverter.ConvertFromECDsaSecurityKey(key);
            var credentials = new SigningCredentials(key, SecurityAlgorithms.EcdsaSha256);
            app.MapGet("/.well-known/jwks.json", () => Results.Json(new
            {
                keys = new[] { new { kty = jwk.Kty, crv = jwk.Crv, x = jwk.X, y = jwk.Y, kid = key.KeyId, use = "sig", alg = "ES256" } }
            }));
            // The posted object is the payload; "lifetime" (seconds, default 300, negative for an expired token)
            // sets exp, and iss is "fingate-core" unless the object names another.
            app.MapPost("/tokens", (JsonObject claims) =>
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var expires = now + (claims["lifetime"]?.GetValue<long>() ?? 300);
                claims.Remove("lifetime");
                claims["iss"] ??= Issuer;
                claims["iat"] = Math.Min(now, expires - 1);
                claims["nbf"] = Math.Min(now, expires - 1);
                claims["exp"] = expires;
                return Results.Text(new JsonWebTokenHandler().CreateToken(claims.ToJsonString(), credentials));
            });
            return app;
        }
    }
}

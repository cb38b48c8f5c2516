/*
 * These tests check which requests reach the example module's endpoints. Requests go through the
 * shared fixture's host with tokens from its Core, and the response statuses show which subject
 * types each endpoint admits and whether approve's step-up rule holds. The last test calls
 * ModuleExposureMiddleware directly on a hand-built DefaultHttpContext. It then calls the
 * middleware's static CheckDeprecations over a DefaultEndpointDataSource to see which sunset
 * values stop the start.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Welrivel.Fingate.ModuleHost.Authentication;
using Welrivel.Fingate.ModuleHost.Authorization;
using Welrivel.Fingate.Modules;

namespace Welrivel.Fingate.ModuleHost.Tests;

public class ExposureTests(Fixture fixture) : IClassFixture<Fixture>
{
    [Fact]
    public async Task Endpoints_answer_404_to_unexposed_subject_types_and_let_other_requests_through()
    {
        // Approve answers 404 to an integration token, not 403, so the endpoint looks absent to a
        // subject type it does not expose; health/live gets the same treatment from an admin
        // token.
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Host.As(await fixture.Core.TokenAsync("integration")).PostAsync("api/example/approve", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Host.As(await fixture.Core.TokenAsync("admin")).GetAsync("health/live")).StatusCode);
        // With no token, health/live answers 200, so requests without a module subject type pass
        // the exposure check.
        Assert.Equal(HttpStatusCode.OK, (await fixture.Host.As(null).GetAsync("health/live")).StatusCode);
    }

    [Fact]
    public async Task Approve_needs_a_step_up_at_its_level_within_its_max_age_and_unexpired()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Accepted: level mfa with max age 300, and level mfa with max age 10 plus step_up_until a
        // minute ahead.
        foreach (var stepUp in new[] { new[] { ("step_up_acr", (object)"mfa"), ("step_up_max_age", 300) }, [("step_up_acr", "mfa"), ("step_up_max_age", 10), ("step_up_until", now + 60)] })
        {
            Assert.Equal(HttpStatusCode.OK, (await fixture.Host.As(await fixture.Core.TokenAsync("admin", stepUp)).PostAsync("api/example/approve", null)).StatusCode);
        }

        // Refused, each with 403 and the step-up error code in the JSON body: no step-up claims,
        // level otp, max age 301 (one over the 300 accepted above), and step_up_until one second
        // in the past.
        foreach (var stepUp in new[] { [], new[] { ("step_up_acr", (object)"otp"), ("step_up_max_age", 300) },
                     [("step_up_acr", "mfa"), ("step_up_max_age", 301)], [("step_up_acr", "mfa"), ("step_up_max_age", 10), ("step_up_until", now - 1)] })
        {
            var response = await fixture.Host.As(await fixture.Core.TokenAsync("admin", stepUp)).PostAsync("api/example/approve", null);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("FinGate:StepUpRequired", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("code").GetString());
        }
    }

    /// <summary>
    /// The endpoint's only metadata is an admin exposure with the given sunset text, and its name
    /// is what CheckDeprecations reports.
    /// </summary>
    private static Endpoint Endpoint(string name, string? sunset) =>
        new(_ => Task.CompletedTask, new EndpointMetadataCollection(new ModuleExposureAttribute("admin") { Sunset = sunset }), name);

    [Fact]
    public async Task A_deprecated_endpoint_says_so_and_a_reached_or_malformed_sunset_stops_the_start()
    {
        var http = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ModuleTokenClaimTypes.SubjectType, "admin")], ModuleTokenClaimTypes.AuthenticationType))
        };
        // The middleware reads the endpoint from the context, so SetEndpoint must come before
        // InvokeAsync; the next delegate does nothing.
        http.SetEndpoint(Endpoint("future", "2099-01-01"));
        await new ModuleExposureMiddleware(_ => Task.CompletedTask).InvokeAsync(http);
        Assert.Equal("true", http.Response.Headers["Deprecation"]);
        // The date "2099-01-01" comes back as an HTTP date at midnight GMT.
        Assert.Equal("Thu, 01 Jan 2099 00:00:00 GMT", http.Response.Headers["Sunset"]);

        // No sunset and a future one pass, while a date equal to today counts as reached and the
        // unparseable "soon" fails too; the message lists the failing names in data source order.
        var error = Assert.Throws<InvalidOperationException>(() => ModuleExposureMiddleware.CheckDeprecations(new DefaultEndpointDataSource(
            Endpoint("current", null), Endpoint("future", "2099-01-01"), Endpoint("reached", DateTime.UtcNow.ToString("yyyy-MM-dd")), Endpoint("no-date", "soon"))));
        Assert.Contains("reached, no-date.", error.Message);
        Assert.DoesNotContain("future", error.Message);
    }
}

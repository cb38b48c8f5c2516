/*
 * These tests check the file store the host gives modules. Saves and reads go through the example
 * module's files endpoints with tokens from the fixture's Core. The tests then inspect the bucket
 * directly through ModuleHostFileStore's S3 client. Objects are expected under
 * tenants/{tenant}/{container}/{name}, and the purge, name validation, readiness and
 * absent-settings tests all assume that layout. Two tests build their own Host with changed file
 * settings and dispose it when they finish.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Minio;
using Minio.DataModel.Args;
using Volo.Abp.BlobStoring;
using Welrivel.Fingate.ModuleHost.Files;
using Welrivel.Fingate.Modules.TenantData;

namespace Welrivel.Fingate.ModuleHost.Tests;

public class FilesTests(Fixture fixture) : IClassFixture<Fixture>
{
    /// <summary>
    /// A second tenant, used to show that its token cannot see Host.Tenant's files and that its
    /// objects survive Host.Tenant's purge.
    /// </summary>
    private const string TenantB = "9e6c1c1e-3333-4a4a-9a9a-0123456789ab";

    /// <summary>
    /// Asks the bucket server itself through the store's client, so the answer does not depend on
    /// the host creating the bucket on first save.
    /// </summary>
    private static Task<bool> BucketExistsAsync(Host host)
    {
        var store = host.Services.GetRequiredService<ModuleHostFileStore>();
        return store.Client.BucketExistsAsync(new BucketExistsArgs().WithBucket(store.Bucket));
    }

    [Fact]
    public async Task A_file_comes_back_for_its_tenant_alone_from_under_its_prefix()
    {
        var a = fixture.Host.As(await fixture.Core.TokenAsync("admin"));
        // The slash is percent-encoded so "notes/a.txt" reaches the endpoint as one route value;
        // in the object key it becomes a path level.
        Assert.Equal(HttpStatusCode.NoContent, (await a.PutAsync("api/example/files/notes%2Fa.txt", new StringContent("hello"))).StatusCode);
        Assert.Equal("hello", await a.GetStringAsync("api/example/files/notes%2Fa.txt"));
        var store = fixture.Host.Services.GetRequiredService<ModuleHostFileStore>();
        // StatObjectAsync throws when the object is missing, so this call alone asserts the exact
        // key layout.
        await store.Client.StatObjectAsync(new StatObjectArgs().WithBucket(fixture.Host.Bucket).WithObject($"tenants/{Host.Tenant}/default/notes/a.txt"));
        // The same name under TenantB's tid gives 404, because the key prefix comes from the
        // token's tenant.
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Host.As(await fixture.Core.TokenAsync("admin", ("tid", TenantB))).GetAsync("api/example/files/notes%2Fa.txt")).StatusCode);
    }

    [Fact]
    public async Task Invalid_names_answer_400_with_the_validation_message()
    {
        var a = fixture.Host.As(await fixture.Core.TokenAsync("admin"));
        // Decoded, the names are "../x", "a//b", "a\b", one with a control character, and 451 é;
        // each é is two UTF-8 bytes, so 451 give 902 bytes. Every case expects 400 with a message
        // that mentions the 900-byte limit.
        foreach (var name in new[] { "..%2Fx", "a%2F%2Fb", "a%5Cb", "a%01b", Uri.EscapeDataString(new string('é', 451)) })
        {
            var response = await a.PutAsync("api/example/files/" + name, new StringContent("x"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("at most 900 bytes", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("message").GetString());
        }
        // 450 é are exactly 900 bytes, the longest name Validate accepts, and it returns the name
        // unchanged.
        Assert.Equal(new string('é', 450), ModuleHostBlobNameCalculator.Validate(new string('é', 450)));
        // A "." segment is refused by Validate itself, not only through the endpoint.
        Assert.Throws<Volo.Abp.Validation.AbpValidationException>(() => ModuleHostBlobNameCalculator.Validate("a/./b"));
    }

    [Fact]
    public async Task The_purge_deletes_only_that_tenants_files_of_that_container_in_batches()
    {
        var store = fixture.Host.Services.GetRequiredService<ModuleHostFileStore>();
        // The bucket may not exist yet if no save has run, and seeding objects directly needs it.
        if (!await BucketExistsAsync(fixture.Host)) await store.Client.MakeBucketAsync(new MakeBucketArgs().WithBucket(store.Bucket));
        // 1001 objects under this tenant's default container are one more than the 1000 keys S3
        // allows in a single multi-object delete. The two appended keys, another container of the
        // same tenant and TenantB's default container, must survive the purge.
        var keys = Enumerable.Range(0, 1001).Select(i => $"tenants/{Host.Tenant}/default/{i}")
            .Append($"tenants/{Host.Tenant}/other/kept").Append($"tenants/{TenantB}/default/kept");
        // Puts run 50 at a time, each chunk finishing before the next one starts.
        foreach (var chunk in keys.Chunk(50))
        {
            await Task.WhenAll(chunk.Select(key => store.Client.PutObjectAsync(new PutObjectArgs().WithBucket(store.Bucket).WithObject(key)
                .WithStreamData(new MemoryStream([1])).WithObjectSize(1))));
        }

        // Purges use a system token; the count is only checked as at least 1001 because earlier
        // tests may have left files such as notes/a.txt.
        var purged = await fixture.Host.As(await fixture.Core.TokenAsync("system"))
            .DeleteFromJsonAsync<JsonElement>($"api/example/tenants/{Host.Tenant}/files");
        Assert.True(purged.GetProperty("deleted").GetInt64() >= 1001);
        var left = new List<string>();
        await foreach (var item in store.Client.ListObjectsEnumAsync(new ListObjectsArgs().WithBucket(store.Bucket).WithRecursive(true))) left.Add(item.Key);
        // The whole bucket is listed, so any other object of this tenant's default container would
        // also fail the check; sorting removes dependence on listing order.
        Assert.Equal([$"tenants/{Host.Tenant}/other/kept", $"tenants/{TenantB}/default/kept"], left.Order());
    }

    [Fact]
    public async Task A_missing_bucket_is_unhealthy_unless_the_first_save_may_create_it()
    {
        // Bucket creation is off and this Host's fresh bucket name does not exist, so readiness
        // reports Files unhealthy, and purging the missing bucket returns 0 instead of throwing.
        await using var off = new Host(fixture.Core, ("ModuleHost:Files:CreateBucket", "false"));
        Assert.Equal("Unhealthy", (await off.ReadyAsync()).GetProperty("checks").GetProperty("Files").GetString());
        using (var scope = off.Services.CreateScope())
            Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<ITenantFilePurger>().PurgeAsync("default", Guid.Parse(Host.Tenant)));

        // The same missing bucket with creation on counts as healthy, and the first save creates
        // it.
        await using var on = new Host(fixture.Core, ("ModuleHost:Files:Bucket", off.Bucket));
        Assert.Equal("Healthy", (await on.ReadyAsync()).GetProperty("checks").GetProperty("Files").GetString());
        await on.As(await fixture.Core.TokenAsync("admin")).PutAsync("api/example/files/a", new StringContent("x"));
        Assert.True(await BucketExistsAsync(on));
    }

    [Fact]
    public async Task Without_files_settings_the_host_starts_and_file_calls_fail_with_the_stores_message()
    {
        // An empty Url leaves the store without settings: the host still starts, readiness has no
        // Files check, a purge returns 0, and a save throws the store's message.
        await using var host = new Host(fixture.Core, ("ModuleHost:Files:Url", ""));
        Assert.False((await host.ReadyAsync()).GetProperty("checks").TryGetProperty("Files", out _));
        using var scope = host.Services.CreateScope();
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<ITenantFilePurger>().PurgeAsync("default", Guid.Parse(Host.Tenant)));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            scope.ServiceProvider.GetRequiredService<IBlobContainer>().SaveAsync("a", new MemoryStream([1]), true));
        Assert.StartsWith("This module host stores no files.", error.Message);
    }
}

using System.Net.Http.Json;
using Dorlatix.Core.Api;
using Dorlatix.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Dorlatix.Tests;

/// <summary>The Dorlatix service stand-in, started in process on a free loopback port.</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Origin { get; private set; } = string.Empty;

    public HttpClient Http { get; } = new();

    public DorlatixApi Api => new(Http, Origin);

    public async Task InitializeAsync()
    {
        _app = DorlatixService.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Origin = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>A new trial account's token.</summary>
    public async Task<string> TrialTokenAsync() =>
        (await Api.StartTrialAsync(Guid.NewGuid().ToString("N"), "install-test", null)).Token;

    /// <summary>Sets fields of the token's account through the stand-in's test route.</summary>
    public async Task SetAccountAsync(string token, object fields) =>
        (await Http.PostAsJsonAsync($"{Origin}/_test/accounts/{token}", fields)).EnsureSuccessStatusCode();

    public async Task DisposeAsync()
    {
        Http.Dispose();
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }
}

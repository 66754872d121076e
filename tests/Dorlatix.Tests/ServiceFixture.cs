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

    /// <summary>The stand-in's account store, which the tests change in process.</summary>
    public Accounts Accounts => _app!.Services.GetRequiredService<Accounts>();

    /// <summary>The releases folder the stand-in's update feed serves.</summary>
    public string Releases { get; } = Directory.CreateTempSubdirectory("dorlatix-releases-").FullName;

    public DorlatixApi Api => new(Http, Origin);

    public async Task InitializeAsync()
    {
        _app = DorlatixService.Create(["--urls", "http://127.0.0.1:0", "--releases", Releases]);
        await _app.StartAsync();
        Origin = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>A new trial account's token.</summary>
    public async Task<string> TrialTokenAsync() =>
        (await Api.StartTrialAsync(Guid.NewGuid().ToString("N"), "install-test", null)).Token;

    /// <summary>Changes the token's account in the stand-in's account store.</summary>
    public void SetAccount(string token, Action<Dorlatix.Service.Account> change) => Accounts.Update(Accounts.ByToken(token)!, change);

    public async Task DisposeAsync()
    {
        Http.Dispose();
        Directory.Delete(Releases, recursive: true);
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }
}

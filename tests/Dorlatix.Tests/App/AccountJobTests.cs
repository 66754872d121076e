using Dorlatix.App.ViewModels;
using Dorlatix.Core.Api;

namespace Dorlatix.Tests.App;

[Collection("Audio devices")]
public sealed class AccountJobTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public async Task Start_sees_the_cables_and_a_deep_link_with_a_token_signs_in()
    {
        await using var app = new AppHarness(service);
        var token = await service.TrialTokenAsync();
        SignedInEventArgs? signedIn = null;
        app.Account.SignedIn += (_, e) => signedIn = e;

        await app.Main.InitializeAsync();
        Assert.True(app.Call.VirtualDevicesPresent);
        Assert.False(app.Main.HandleActivation("Dorlatix.exe --onboard"));
        Assert.True(app.Main.HandleActivation($"Dorlatix.exe \"dorlatix://signin?token={token}\""));

        await AppHarness.Until(() => signedIn is not null);
        Assert.True(signedIn!.ByLink);
        Assert.Equal(token, app.Secrets.Read(CredentialStore.DorlatixTokenItem(service.Origin)));
        Assert.True(app.Account.HasAccount);
        Assert.True(app.Call.Account!.Trial);
    }

    [Fact]
    public async Task Trial_restore_by_code_and_by_email_own_key_and_sign_out()
    {
        await using var app = new AppHarness(service);
        Assert.True(await app.Account.StartTrialAsync());
        var trialToken = app.Call.Credentials.Token!;

        var code = service.Accounts.ByToken(trialToken)!.Code;
        Assert.False(await app.Account.RestoreAsync("ABC"));
        Assert.Equal("That code should be 20 characters. Check the email we sent you.", app.Account.ErrorText);
        Assert.True(await app.Account.RestoreAsync(string.Join('-', code.Chunk(5).Select(part => new string(part)))));
        Assert.NotEqual(trialToken, app.Call.Credentials.Token);
        await app.Account.EmailAccountCodeAsync("someone@example.com");
        Assert.True(app.Account.RestoreSent);

        // A subscription may bring its own key: checked, kept, chosen, then removed.
        service.SetAccount(app.Call.Credentials.Token!, account => { account.Subscription = true; account.Trial = false; account.Byok = true; });
        await app.Account.RefreshAsync();
        Assert.Equal("OpenAI did not accept the key.", await app.Account.SaveOpenAiKeyAsync("sk-test-0000000000000000000000bad"));
        Assert.Null(await app.Account.SaveOpenAiKeyAsync("sk-test-00000000000000000000000000"));
        Assert.Equal("sk-test-00000000000000000000000000", app.Secrets.Read("OpenAI API key"));
        Assert.True(app.Call.UsingByok);
        app.Account.CredentialChoiceIndex = 1;
        Assert.False(app.Call.UsingByok);
        Assert.Null(app.Account.RemoveOpenAiKey());
        Assert.False(app.Account.HasOpenAiKey);

        await app.Account.SignOutCommand.ExecuteAsync(null);
        Assert.False(app.Account.HasAccount);
        Assert.Empty(app.Secrets.Items);
    }
}

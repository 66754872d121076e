using System.Text.Json;
using System.Text.RegularExpressions;
using Dorlatix.App.Services;
using Dorlatix.App.ViewModels;
using Microsoft.Extensions.Time.Testing;

namespace Dorlatix.Tests.App;

[Collection("Audio devices")]
public sealed class AppRuleTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    [Fact]
    public void Settings_round_trip_an_older_file_takes_todays_defaults_and_an_unreadable_one_is_set_aside()
    {
        var folder = Directory.CreateTempSubdirectory("dorlatix-settings-").FullName;
        try
        {
            var path = Path.Combine(folder, "settings.json");
            var store = new SettingsStore(path);
            var id = store.EnsureInstallId(out var created);
            Assert.True(created);
            store.Update(s => s with { MainWindow = new WindowBounds(10, 20, 800, 600), ReferralAfterCallShownAt = DateTimeOffset.UnixEpoch });
            var reread = new SettingsStore(path);
            Assert.Equal(store.Current, reread.Current);
            Assert.Equal(id, reread.EnsureInstallId(out created));
            Assert.False(created);

            File.WriteAllText(path, """{"onboardingCompleted":true}""");
            var older = new SettingsStore(path).Current;
            Assert.Equal(AppSettings.Initial(System.Globalization.CultureInfo.CurrentUICulture) with { OnboardingCompleted = true }, older);

            File.WriteAllText(path, "{ not json");
            Assert.Null(new SettingsStore(path).Current.InstallId);
            Assert.True(File.Exists(path + ".bad"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void L10n_fills_placeholders_in_order_or_by_position_and_falls_back_to_the_english_key()
    {
        Assert.Equal("Recordings (3) · 4.2 MB · 100%", L10n.Format("Recordings (%lld) · %.1f MB · 100%%", 3L, 4.21));
        Assert.Equal("Your calls in French and German", L10n.Format("Your calls in %1$@ and %2$@", "French", "German"));
        Assert.Equal("CALL", L10n.Upper("call"));
        Assert.Equal("Pick **CABLE Output**", L10n.ForCallApp("Pick **Dorlatix Microphone**", usesDriver: false));
        Assert.Equal("Dec 31, 2026", L10n.MediumDate(new DateTimeOffset(2026, 12, 31, 12, 0, 0, TimeSpan.Zero)));

        L10n.Language = "es";
        L10n.Lookup = key => key == "Your calls in %1$@ and %2$@" ? "Tus llamadas en %2$@ y %1$@" : null;
        try
        {
            Assert.Equal("Tus llamadas en alemán y francés", L10n.Format("Your calls in %1$@ and %2$@", L10n.InSentence("Francés"), L10n.InSentence("Alemán")));
            Assert.Equal("Stop", "Stop".Get());
        }
        finally
        {
            L10n.Language = "en";
            L10n.Lookup = null;
        }
    }

    [Fact]
    public async Task Each_shipped_translation_loads_fills_its_keys_placeholders_and_translates_what_the_call_shows()
    {
        var markers = Enumerable.Range(7001, 9).Cast<object?>().ToArray();
        try
        {
            foreach (var language in AppLanguage.Shipped.Where(language => language != "en"))
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Strings", language + ".json");
                var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path))!.Keys;
                var translation = ResourceStrings.Create(language);
                Assert.NotNull(translation);
                L10n.Language = language;
                foreach (var key in keys)
                {
                    L10n.Lookup = null;
                    var english = Filled(key);
                    L10n.Lookup = translation;
                    Assert.True(english == Filled(key), $"{language}: {key} -> {L10n.Get(key)}");
                }
            }

            await using var app = new AppHarness(service);
            L10n.Language = "es";
            L10n.Lookup = ResourceStrings.Create("es");
            Assert.Equal("Desactivado", app.Call.StateLabel);
        }
        finally
        {
            L10n.Language = "en";
            L10n.Lookup = null;
        }

        // The arguments and percent signs that Format fills in, sorted: the same for a key and its translation.
        string Filled(string key) => string.Join(' ', Regex.Matches(L10n.Format(key, markers), @"70\d\d|%").Select(match => match.Value).Order());
    }

    [Fact]
    public async Task Checkout_reuses_its_page_for_fourteen_minutes_and_falls_back_to_pricing_when_unreachable()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var app = new AppHarness(service, time);
        await app.Account.StartTrialAsync();
        app.Main.SetVisible(true);
        app.Main.ShowPlansCommand.Execute(null);

        await app.Main.Paywall.CheckoutCommand.ExecuteAsync(null);
        await app.Main.Paywall.ReopenCheckoutCommand.ExecuteAsync(null);
        time.Advance(PaywallViewModel.ReopenWindow);
        await app.Main.Paywall.ReopenCheckoutCommand.ExecuteAsync(null);
        Assert.Equal(app.Shell.Opened[0], app.Shell.Opened[1]);
        Assert.NotEqual(app.Shell.Opened[0], app.Shell.Opened[2]);

        await using var offline = new AppHarness(service, origin: "http://127.0.0.1:9");
        await offline.Account.BuyAsync("topup");
        Assert.Equal("https://api-dev.service.example/pricing?product=topup", offline.Shell.Opened.Single());
        Assert.StartsWith("Could not open checkout: Dorlatix can’t reach the internet.", offline.Account.ErrorText);
    }

    [Fact]
    public async Task Polling_reads_the_account_on_its_schedule_and_a_rejected_token_signs_out()
    {
        var time = new FakeTimeProvider(DateTimeOffset.FromUnixTimeSeconds(1_800_000_000));
        await using var app = new AppHarness(service, time);
        await app.Account.StartTrialAsync();
        var token = app.Call.Credentials.Token!;

        app.Account.StartPolling();
        service.SetAccount(token, account => account.SecondsRemaining = 600);
        time.Advance(AccountViewModel.RefreshInterval);
        await AppHarness.Until(() => app.Call.Account!.SecondsRemaining == 600);
        app.Account.StopPolling();

        // Activating the window reads the account again, at most once in thirty seconds.
        service.SetAccount(token, account => account.SecondsRemaining = 1200);
        app.Account.RefreshOnActivation();
        await AppHarness.Until(() => app.Call.Account!.SecondsRemaining == 1200);
        service.SetAccount(token, account => account.SecondsRemaining = 1800);
        app.Account.RefreshOnActivation();
        await Task.Delay(300);
        Assert.Equal(1200, app.Call.Account!.SecondsRemaining);
        time.Advance(AccountViewModel.ActivationRefreshMinimum);
        app.Account.RefreshOnActivation();
        await AppHarness.Until(() => app.Call.Account!.SecondsRemaining == 1800);

        // A subscription trial is read hourly, or an hour before its reminder when that is sooner.
        var ends = time.GetUtcNow() + TimeSpan.FromDays(1) + TimeSpan.FromMinutes(90);
        app.Call.Account = app.Call.Account with { SubscriptionStatus = "trialing", SubscriptionTrialEndsAt = ends.ToUnixTimeSeconds() };
        Assert.Equal(TimeSpan.FromMinutes(30), app.Account.SubscriptionTrialRefreshDelay());
        app.Call.Account = app.Call.Account with { SubscriptionTrialEndsAt = ends.AddDays(2).ToUnixTimeSeconds() };
        Assert.Equal(AccountViewModel.SubscriptionTrialRefreshInterval, app.Account.SubscriptionTrialRefreshDelay());

        await using var rejected = new AppHarness(service, token: "no-such-token");
        await rejected.Account.RefreshAsync();
        Assert.False(rejected.Account.HasAccount);
    }
}

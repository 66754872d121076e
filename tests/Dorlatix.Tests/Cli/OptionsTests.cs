using Dorlatix.Cli;

namespace Dorlatix.Tests.Cli;

public class OptionsTests
{
    private static string Refusal(Action parse) => Assert.Throws<UsageException>(parse).Message;

    [Fact]
    public void Device_test_options_refuse_unknown_options_missing_values_bad_seconds_and_a_missing_device()
    {
        Assert.Contains("unknown play option", Refusal(() => DeviceTestOptions.Parse("play", ["--loud"])));
        Assert.Contains("--device needs a value", Refusal(() => DeviceTestOptions.Parse("play", ["--device"])));
        Assert.Contains("up to 3600", Refusal(() => DeviceTestOptions.Parse("record", ["--seconds", "7200"])));
        Assert.Contains("record needs --device", Refusal(() => DeviceTestOptions.Parse("record", ["--out", "a.wav"])));
    }

    [Fact]
    public void Run_options_refuse_conflicts_and_values_out_of_their_sets()
    {
        Assert.Contains("cannot be used together", Refusal(() => RunOptions.Parse(["--my-lang", "en", "--their-lang", "es", "--driver", "--no-driver"])));
        Assert.Contains("cannot be used with --driver", Refusal(() => RunOptions.Parse(["--my-lang", "en", "--their-lang", "es", "--driver", "--virtual-mic", "CABLE Input"])));
        Assert.Contains("unsupported language \"xx\"", Refusal(() => RunOptions.Parse(["--my-lang", "xx", "--their-lang", "es"])));
        Assert.Contains("--duck is a level", Refusal(() => RunOptions.Parse(["--duck", "loud"])));
        Assert.Contains("--voice-over-for must be", Refusal(() => RunOptions.Parse(["--voice-over-for", "left"])));
        Assert.Contains("near_field, far_field or off", Refusal(() => RunOptions.Parse(["--noise-reduction", "max"])));
        Assert.Contains("positive number", Refusal(() => RunOptions.Parse(["--seconds", "0"])));
    }

    [Fact]
    public void Run_options_read_a_bare_voice_over_and_a_named_cable_as_no_driver()
    {
        var options = RunOptions.Parse(["--my-lang", "EN", "--their-lang", "es", "--voice-over", "--duck", "off", "--virtual-speaker", "Hi-Fi"]);

        Assert.Equal(("en", -6d, null, false), (options.MyLanguage, options.VoiceOverDb, options.DuckDb, options.UseDriver));
    }

    [Fact]
    public void File_test_playground_and_aec_test_options_refuse_unknown_options_and_missing_languages()
    {
        Assert.Contains("file-test needs --in", Refusal(() => FileTestOptions.Parse(["--in", "a.wav"])));
        Assert.Contains("unknown file-test option", Refusal(() => FileTestOptions.Parse(["--fast"])));
        Assert.Contains("playground needs --to", Refusal(() => PlaygroundOptions.Parse(["--from", "en"])));
        Assert.Contains("unknown playground option", Refusal(() => PlaygroundOptions.Parse(["--to", "es", "--loud"])));
        Assert.Contains("unknown aec-test option", Refusal(() => AecTestOptions.Parse(["--loud"])));
    }
}

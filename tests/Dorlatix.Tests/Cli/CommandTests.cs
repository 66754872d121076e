using System.Reflection;
using Dorlatix.Cli;
using Dorlatix.Core;
using Dorlatix.Core.Dsp;
using NAudio.Wasapi.StandIn;

namespace Dorlatix.Tests.Cli;

/// <summary>Every `dorlatix` command as Program runs it, over the stand-in devices and service.</summary>
[Collection("Audio devices")]
public sealed class CommandTests : IClassFixture<ServiceFixture>, IDisposable
{
    private readonly ServiceFixture _service;
    private readonly string _folder = Directory.CreateTempSubdirectory("dorlatix-cli-").FullName;
    private readonly StringWriter _output = new();

    public CommandTests(ServiceFixture service)
    {
        _service = service;
        Environment.SetEnvironmentVariable("DORLATIX_API", service.Origin);
    }

    private string Tone(string name, double seconds = 2)
    {
        var samples = new float[(int)(48000 * seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 300 * i / 48000));
        }
        var path = Path.Combine(_folder, name);
        WavFile.WritePcm16(samples, 48000, path);
        return path;
    }

    /// <summary>Runs Program's Main with the console captured: the exit code, standard output and standard error.</summary>
    private static async Task<(int Code, string Output, string Error)> MainAsync(params string[] args)
    {
        var main = typeof(UsageException).Assembly.GetType("Dorlatix.Cli.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (output, error) = (Console.Out, Console.Error);
        using var stdout = new StringWriter();
        using var stderr = new StringWriter();
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            var code = await (Task<int>)main.Invoke(null, [args])!;
            return (code, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    [Fact]
    public async Task Program_answers_help_version_unknown_commands_and_translate_with_their_exit_codes()
    {
        Assert.Contains("USAGE", (await MainAsync()).Output);
        var version = await MainAsync("--version");
        Assert.Matches(@"^dorlatix \d+\.\d+\.\d+", version.Output);
        Assert.Equal(1, (await MainAsync("bogus")).Code);
        var translate = await MainAsync("translate", "--to", "es");
        Assert.Equal(2, translate.Code);
        Assert.Contains("not yet available", translate.Error);
        var missing = await MainAsync("run", "--their-lang", "es");
        Assert.Equal(1, missing.Code);
        Assert.Contains("run needs --my-lang", missing.Error);
    }

    [Fact]
    public async Task Wav_info_reads_a_wav_and_fails_on_anything_else()
    {
        var info = await MainAsync("wav-info", "--in", Tone("a.wav"));
        Assert.Contains("2.00 s at 48000 Hz", info.Output);
        var notWav = Path.Combine(_folder, "text.wav");
        File.WriteAllText(notWav, "hello");
        Assert.Equal(1, (await MainAsync("wav-info", "--in", notWav)).Code);
    }

    [Fact]
    public void Devices_lists_the_endpoints_the_defaults_and_the_driver()
    {
        DevicesCommand.Run(_output);
        var text = _output.ToString();
        Assert.Contains("* playback   CABLE Input (VB-Audio Virtual Cable)", text);
        Assert.Contains("system default microphone: Microphone (Realtek(R) Audio)", text);
        Assert.Contains("Dorlatix Audio driver: ", text);
        Assert.Contains("default --virtual-speaker \"Hi-Fi Cable Output\" -> Hi-Fi Cable Output", text);
    }

    [Fact]
    public async Task Devices_watch_logs_a_device_change_until_cancelled()
    {
        var lines = new List<string>();
        var sink = Log.Sink;
        Log.Sink = line => { lock (lines) lines.Add(line); };
        using var stop = new CancellationTokenSource();
        try
        {
            var watch = DevicesCommand.WatchAsync(_output, stop.Token);
            await Task.Delay(500);
            StandInDevices.Add(new StandInEndpoint { Id = "{headset}", Name = "Headset (USB Audio)", Flow = NAudio.CoreAudioApi.DataFlow.Render });
            await Task.Delay(1500);
            stop.Cancel();
            await watch;
        }
        finally
        {
            Log.Sink = sink;
            StandInDevices.Remove("{headset}");
        }
        lock (lines) Assert.Contains(lines, line => line.Contains("device change: added playback Headset (USB Audio)"));
    }

    [Fact]
    public async Task Play_and_record_move_a_file_through_the_speakers_and_the_microphone()
    {
        Assert.Equal(0, await PlayRecordCommands.PlayAsync(new DeviceTestOptions(Device: "Speakers", File: Tone("a.wav", 0.5)), _output, default));
        var recorded = Path.Combine(_folder, "out.wav");
        Assert.Equal(0, await PlayRecordCommands.RecordAsync(
            new DeviceTestOptions(Device: "Microphone", Seconds: 0.5, Output: recorded, EchoReference: "Speakers"), _output, default));
        Assert.InRange(WavFile.Read(recorded).Duration, 0.45, 1.0);
    }

    [Fact]
    public async Task Loopback_test_passes_through_a_cable_and_refuses_a_device_with_no_cable_end()
    {
        Assert.Equal(0, await LoopbackTestCommand.RunAsync(new DeviceTestOptions(Device: "CABLE Input", Seconds: 1), _output, default));
        Assert.Contains("PASS", _output.ToString());
        await Assert.ThrowsAsync<UsageException>(() => LoopbackTestCommand.RunAsync(new DeviceTestOptions(Device: "Speakers", Seconds: 1), _output, default));
    }

    [Fact]
    public async Task Aec_test_reports_a_microphone_without_the_echo_canceller()
    {
        Assert.Equal(2, await AecTestCommand.RunAsync(new AecTestOptions(Seconds: 1), _output, default));
        Assert.Contains("does not support Windows' echo canceller", _output.ToString());
    }

    [Fact]
    public async Task File_test_translates_a_file_on_minutes_and_reports_them_running_out()
    {
        var token = await _service.TrialTokenAsync();
        var translated = Path.Combine(_folder, "es.wav");
        Assert.Equal(0, await FileTestCommand.RunAsync(new FileTestOptions(Tone("a.wav"), "es", translated, Unpaced: true, Token: token), _output, default));
        Assert.Contains("minutes exhausted", _output.ToString());

        _service.SetAccount(token, account => account.SecondsRemaining = 120);
        Assert.Equal(0, await FileTestCommand.RunAsync(new FileTestOptions(Tone("a.wav"), "es", translated, Unpaced: true, Token: token), _output, default));
        Assert.Contains("said:  ", _output.ToString());
        Assert.True(WavFile.Read(translated).Duration > 1);
    }

    [Fact]
    public async Task Run_carries_both_directions_into_passthrough_without_minutes_and_records_the_call()
    {
        var record = Path.Combine(_folder, "call.wav");
        var options = new RunOptions("en", "es")
        {
            MicrophoneFile = Tone("a.wav"),
            SpeakerFile = Path.Combine(_folder, "b.wav"),
            Seconds = 2,
            UseDriver = false,
            VoiceOverDb = -6,
            RecordTo = record,
            Token = await _service.TrialTokenAsync(),
        };

        Assert.Equal(0, await RunCommand.RunAsync(options, _output, default));

        Assert.Contains("state: Passthrough", _output.ToString());
        Assert.True(WavFile.ReadInfo(record)!.Frames > 0);
    }

    [Fact]
    public async Task Playground_stops_when_the_minutes_run_out()
    {
        var token = await _service.TrialTokenAsync();
        _service.SetAccount(token, account => account.SecondsRemaining = 1);

        Assert.Equal(0, await PlaygroundCommand.RunAsync(new PlaygroundOptions("es") { Seconds = 10, Token = token }, _output, default));

        Assert.Contains("no minutes left; the playground stops", _output.ToString());
    }

    public void Dispose()
    {
        _output.Dispose();
        Directory.Delete(_folder, true);
    }
}

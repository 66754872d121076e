using Dorlatix.Core.Translation;

namespace Dorlatix.Tests.Translation;

[Collection("Audio devices")]
public class CallDevicesTests
{
    static readonly TranslatorConfig Config = new(new TranslationCredential.DorlatixToken("dlx_token"), "en", "es") { UseDriver = false };

    [Fact]
    public void Resolve_takes_the_real_defaults_and_the_stand_in_cables()
    {
        var devices = CallDevices.Resolve(Config);

        Assert.Equal("Microphone (Realtek(R) Audio)", devices.Microphone!.Name);
        Assert.Equal("Speakers (Realtek(R) Audio)", devices.Speaker!.Name);
        Assert.Equal("CABLE Input (VB-Audio Virtual Cable)", devices.VirtualMicrophone.Name);
        Assert.Equal("Hi-Fi Cable Output (VB-Audio Hi-Fi Cable)", devices.VirtualSpeaker.Name);
        Assert.False(devices.UsesDriver);
    }

    [Fact]
    public void Resolve_refuses_a_missing_cable_and_a_cable_as_your_own_device()
    {
        Assert.StartsWith("the virtual audio device \"Missing Cable\" was not found",
            Assert.Throws<TranslatorSetupException>(() => CallDevices.Resolve(Config with { VirtualSpeaker = "Missing Cable" })).Message);
        Assert.Contains("cannot be both a Dorlatix virtual device and your microphone",
            Assert.Throws<TranslatorSetupException>(() => CallDevices.Resolve(Config with { Microphone = "Hi-Fi Cable Output" })).Message);
        Assert.Contains("cannot be both a Dorlatix virtual device and your speaker",
            Assert.Throws<TranslatorSetupException>(() => CallDevices.Resolve(Config with { Speaker = "CABLE Input" })).Message);
    }
}

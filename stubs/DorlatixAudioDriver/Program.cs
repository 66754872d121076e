// Stands in for the Dorlatix Audio driver: serves its channel until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using Dorlatix.AudioDriver;

using var driver = DriverStandIn.Start(Console.Out);
Console.WriteLine($"Dorlatix Audio driver stand-in: serving pipe {DriverStandIn.PipeName}, interface {DriverStandIn.Version}; Ctrl+C to stop");
var stop = new TaskCompletionSource();
void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;

// Stand-in for the hardware: starts the simulated serial devices (Motion 2, Heater 2, PatchPad Evo)
// on pseudo-terminals and prints one line per device, "<kind> <pty path>", to stdout (and to
// $LINLAB_SIM_PORTS_FILE if set), then runs until SIGTERM/SIGINT. See README.md.
using System.Runtime.InteropServices;
using LinLab.SerialDevices;

var kinds = (Environment.GetEnvironmentVariable("LINLAB_SIM_SERIAL") ?? "m2,h2,ppe")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
bool log = Environment.GetEnvironmentVariable("LINLAB_SIM_LOG") is "1" or "true";
var devices = new List<SimDevice>();
var lines = new List<string>();
foreach (var entry in kinds)
{
    // "m2:3.11" plays a Motion 2 of that TYPE (e.g. a SliceScope 3.11 beside its condenser 3.12)
    var kind = entry.Split(':')[0];
    var d = SimDevice.Start(kind);
    if (entry.Contains(':')) d.Handle("TYPE\t" + entry.Split(':')[1]);
    // the folder run-with-devices.sh makes for this device (a PatchPad Evo rewrites its idProduct)
    if (Environment.GetEnvironmentVariable("LINLAB_SIM_USB_DIR") is { } usbDir) d.UsbDevicePath = Path.Combine(usbDir, $"9-{devices.Count + 1}");
    if (log) d.Traffic += (dev, req, rep) => Console.Error.WriteLine($"[{dev.Kind} {dev.PortName}] {req.Replace('\t', ' ')} -> {rep}");
    devices.Add(d);
    string type = d.Handle("TYPE"), usb = Environment.GetEnvironmentVariable($"LINLAB_SIM_{d.Kind.ToUpperInvariant()}_USBID")
        ?? d.Kind switch { "ppe" => type == "52" ? "3592:83F2" : "3592:03F2", "h2" => "10C4:EA60", _ => "0403:6001" };
    lines.Add($"{d.Kind} {d.PortName} {usb} TYPE={type} VER={d.Handle("VER")}");
}
var file = Environment.GetEnvironmentVariable("LINLAB_SIM_PORTS_FILE");
if (!string.IsNullOrEmpty(file)) File.WriteAllLines(file, lines);
foreach (var l in lines) Console.WriteLine(l);
Console.Out.Flush();

using var done = new ManualResetEventSlim();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
done.Wait();
foreach (var d in devices) d.Dispose();

// Does the test executive's part against one supply: saves and reloads its descriptor, opens the
// service, runs the two steps by name, reads identity and measurements, closes.
using IDEA.CommonModels.Connection;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.Core.Models;
using SorensenManager.Models;
using SorensenManager.Services;
using SorensenManager.Tests;

// The program needs four positional arguments. With fewer it prints usage and exits with code 1
// before any port is touched.
if (args.Length < 4)
{
    Console.WriteLine("usage: dotnet run --project example -- <port> <voltage> <pause ms> <current limit>");
    return 1;
}

// As in J1 of the job tests, the 0 and 33 become InitialVoltage and InitialCurrent, which the
// device sends on open.
var saved = new SorensenDescriptor(new Rs232ConnectionDescriptor { COMPort = args[0], Baudrate = 19200 }, 0, 33)
{
    Name = "Sorensen 1",
    Enabled = true,
};
// The descriptor is written to its serialized Data, rebuilt from that copy and reloaded. The
// service therefore opens what a save and load would give.
saved.UpdateSerializableData();
var descriptor = new SorensenDescriptor(saved);
descriptor.UpdateEditableData();

var service = new SorensenService();
// The events are plain EventHandler, so each handler casts the arguments to the concrete type it
// expects.
service.OnDeviceConnected += (_, e) => Console.WriteLine($"connected: {((DeviceOpenedEventArgs)e).Device.Name}");
service.OnDeviceOpenError += (_, e) => Console.WriteLine($"open error: {((DeviceErrorEventArgs)e).Message}");
service.OnDeviceDisconnected += (_, e) => Console.WriteLine("disconnected");
service.OnDeviceCloseError += (_, e) => Console.WriteLine($"close error: {((DeviceErrorEventArgs)e).Message}");
ServiceManager.RegisterService(service);
// Only one descriptor is opened, so DevCollection[0] below is this supply.
service.OpenDevices([descriptor]);

TestPackageDescriptor package = new SorensenTestMethods().GetTestMethodPackageDescriptor();
var steps = new (string Name, StepExecutionInput Input)[]
{
    ("SorensenSetVoltage", new() { ["Voltage"] = args[1], ["Pause"] = args[2] }),
    ("SorensenSetCurrentLimit", new() { ["Current Limit"] = args[3] }),
};
foreach (var step in steps)
{
    // A step that fails returns Passed false with the exception's message rather than throwing, so
    // every step runs.
    var result = package.RunStep(step.Name, step.Input);
    Console.WriteLine($"{step.Name}: {(result.Passed ? "passed" : "failed")}: {result.Message}");
}

// These calls go straight to the device and can throw. The error is printed, and CloseDevices
// still runs.
try
{
    var supply = service.DevCollection[0];
    Console.WriteLine($"identity: {supply.GetSerialNumber()}");
    Console.WriteLine($"measured: {supply.GetVoltage()} V, {supply.GetCurrent()} A");
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
}

// Closing turns the output off, sets current and voltage to 0, and releases the port.
service.CloseDevices();
return 0;

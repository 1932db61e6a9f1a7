using IDEA.CommonModels.Connection;
using IDEA.TestExecutive.Core.Models;
using SorensenManager.Models;
using SorensenManager.Services;
using SorensenManager.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SorensenManager.JobTests
{
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new JobTests instance for each test, so this list starts empty every time.
        /// </summary>
        private readonly List<string> _events = new();

        private static SorensenDescriptor Descriptor(string port, bool enabled = true)
        {
            // The 5 and 2 are sent to the supply on open as voltage and current limit, seen as
            // SOUR:VOLT 5 and SOUR:CURR 2 in J2.
            return new SorensenDescriptor(new Rs232ConnectionDescriptor { COMPort = port, Baudrate = 19200 }, 5, 2)
            {
                Name = "psu",
                Enabled = enabled,
            };
        }

        private SorensenService Open(params SorensenDescriptor[] descriptors)
        {
            var service = new SorensenService();
            service.OnDeviceConnected += (_, _) => _events.Add("connected");
            service.OnDeviceOpenError += (_, _) => _events.Add("open error");
            service.OnDeviceDisconnected += (_, _) => _events.Add("disconnected");
            service.OnDeviceCloseError += (_, _) => _events.Add("close error");
            ServiceManager.RegisterService(service);
            // The handlers are attached first, so events raised while opening are recorded.
            service.OpenDevices(descriptors);
            return service;
        }

        [Fact]
        public void J1_SavedDescriptorReloadsItsSettings()
        {
            // Fractional values and a non-default baud rate check that numbers survive the trip
            // through invariant text unchanged.
            var saved = new SorensenDescriptor(new Rs232ConnectionDescriptor { COMPort = "/dev/ttyS3", Baudrate = 9600 }, 12.5, 3.25)
            {
                Name = "bench",
                Enabled = true,
            };
            saved.UpdateSerializableData();

            var loaded = new SorensenDescriptor(saved);
            loaded.UpdateEditableData();

            Assert.Equal((12.5, 3.25, "/dev/ttyS3", 9600, "bench", true),
                (loaded.InitialVoltage, loaded.InitialCurrent, loaded.Connection.COMPort, loaded.Connection.Baudrate, loaded.Name, loaded.Enabled));
        }

        [Fact]
        public void J2_EnabledSupplyIsClearedResetAndSetUp()
        {
            using var supply = new Supply();
            var service = Open(Descriptor(supply.Port));

            Assert.True(service.DevCollection[0].IsConnected);
            Assert.Equal(["connected"], _events);
            // On open the device clears status, resets and turns the output on. It then sends the
            // current limit and the voltage, each followed by its query to read it back.
            Assert.Equal(["*CLS", "*RST", "OUTP:STAT 1", "SOUR:CURR 2", "SOUR:CURR?", "SOUR:VOLT 5", "SOUR:VOLT?"], supply.Commands());
        }

        [Fact]
        public void J2_DisabledAndFailedSuppliesStayUnconnectedWhileOthersOpen()
        {
            using var supply = new Supply();
            // The first descriptor is disabled, the second names a port that does not exist, and
            // the third is real. Indexes still follow this order, and only the missing port raises
            // an open error.
            var service = Open(Descriptor(supply.Port, enabled: false), Descriptor(supply.Port + "-missing"), Descriptor(supply.Port));

            Assert.Equal([false, false, true], service.DevCollection.Select(d => d.IsConnected));
            Assert.Equal(["open error", "connected"], _events);
            // Exactly one *CLS shows that the disabled descriptor sent nothing to this supply.
            Assert.Single(supply.Commands(), "*CLS");
            // The second argument is the device index. Index 0 exists but was never connected,
            // while index 3 is past the three devices.
            Assert.Contains("not connected", Assert.Throws<InvalidOperationException>(() => service.SetVoltage(1, 0)).Message);
            Assert.Throws<IndexOutOfRangeException>(() => service.SetVoltage(1, 3));
        }

        [Fact]
        public void J3_J5_VoltageIsSetInRangeAndCheckedOnReadBack()
        {
            using var supply = new Supply(ratedVolts: "20");
            var service = Open(Descriptor(supply.Port));

            service.SetVoltage(7.5);
            Assert.Equal(7.5, service.DevCollection[0].GetVoltage());

            int sent = supply.Commands().Length;
            Assert.Equal("Voltage upper limit is 33V.", Assert.Throws<Exception>(() => service.SetVoltage(33.5)).Message);
            Assert.Equal("Voltage lower limit is 0V.", Assert.Throws<Exception>(() => service.SetVoltage(-1)).Message);
            // An unchanged command count proves that out-of-range values are refused before
            // anything is sent.
            Assert.Equal(sent, supply.Commands().Length);

            Assert.StartsWith("[SetVoltage] ex: Could not set voltage @ 25V.", Assert.Throws<Exception>(() => service.SetVoltage(25)).Message);
        }

        [Fact]
        public void J4_J5_MeasuredCurrentIsHeldAtTheLimit()
        {
            using var supply = new Supply();
            var service = Open(Descriptor(supply.Port));

            service.SetVoltage(12);
            service.SetCurrentLimit(0.5);

            Assert.Equal(0.5, service.DevCollection[0].GetCurrent());
            Assert.Equal(5, service.DevCollection[0].GetVoltage());
            Assert.Equal("Current upper limit is 33A.", Assert.Throws<Exception>(() => service.SetCurrentLimit(33.5)).Message);
            Assert.Equal("Current lower limit is 0A.", Assert.Throws<Exception>(() => service.SetCurrentLimit(-1)).Message);
        }

        [Fact]
        public void J6_IdentityIsTheIdnReply()
        {
            using var supply = new Supply();
            var service = Open(Descriptor(supply.Port));

            Assert.Equal("Sorensen stand-in,XG 33-25,SN0001,1.0", service.DevCollection[0].GetSerialNumber());
        }

        [Fact]
        public void J7_ClosingTurnsTheOutputOffAndFreesThePort()
        {
            using var supply = new Supply();
            var service = Open(Descriptor(supply.Port));

            service.CloseDevices();

            // On close the output goes off first, then current and voltage are set to 0, each with
            // its read-back query.
            Assert.Equal(["OUTP:STAT 0", "SOUR:CURR 0", "SOUR:CURR?", "SOUR:VOLT 0", "SOUR:VOLT?"], supply.Commands()[^5..]);
            Assert.Equal(["connected", "disconnected"], _events);
            // The pty's link target is compared with every open descriptor of the test process in
            // Linux /proc, which proves the port handle was released.
            string pty = new FileInfo(supply.Port).LinkTarget;
            Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget == pty);
        }

        [Fact]
        public void J8_J9_J10_StepsRunByNameThroughThePackage()
        {
            using var supply = new Supply();
            var service = Open(Descriptor(supply.Port));
            var package = new SorensenTestMethods().GetTestMethodPackageDescriptor();

            var started = DateTime.UtcNow;
            var voltage = package.RunStep("SorensenSetVoltage", new() { ["Voltage"] = "6", ["Pause"] = "300" });
            // The 300 ms Pause makes the step last at least that long.
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(300));
            var limit = package.RunStep("SorensenSetCurrentLimit", new() { ["Current Limit"] = "0.3" });

            Assert.Equal((true, "Setting voltage to: 6 V"), (voltage.Passed, voltage.Message));
            Assert.Equal((true, "Setting current limit to: 0.3 A"), (limit.Passed, limit.Message));
            Assert.Equal(0.3, service.DevCollection[0].GetCurrent());

            // A missing parameter and a refused value come back as failed results carrying the
            // exception message, not as thrown exceptions.
            var missing = package.RunStep("SorensenSetVoltage", new() { ["Voltage"] = "6" });
            var refused = package.RunStep("SorensenSetCurrentLimit", new() { ["Current Limit"] = "40" });
            Assert.Equal((false, "Step parameter 'Pause' is missing."), (missing.Passed, missing.Message));
            Assert.Equal((false, "Current upper limit is 33A."), (refused.Passed, refused.Message));
        }
    }
}

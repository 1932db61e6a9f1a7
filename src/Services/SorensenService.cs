/*
 * Connects descriptors to live controllers for the device framework. OpenDevice builds a
 * controller from a descriptor, opens the port only when the descriptor is enabled, and raises
 * connected or open-error events; KillDevice closes a controller and raises disconnected or
 * close-error. SetVoltage and SetCurrentLimit pick a controller by index from DevCollection after
 * ValidateDevice confirms the index is below DevCount and that controller is connected.
 */
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using Serilog;
using SorensenManager.Devices;
using SorensenManager.Models;

namespace SorensenManager.Services
{
    public class SorensenService : DeviceService<SorensenController, SorensenDescriptor>
    {
        public override HardwareDeviceType DeviceType => HardwareDeviceType.POWER_SUPPLY_SORENSEN;
        protected override void KillDevice(SorensenController device)
        {
            try
            {
                device.Close();
                // Raised only when Close returns without throwing; Close itself logs and swallows
                // its shutdown-step errors.
                OnDeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs(device.Address, null));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not close sorensen port.");

                OnDeviceCloseError?.Invoke(this, new DeviceErrorEventArgs("Could not close sorensen", ex));
            }
        }

        protected override SorensenController OpenDevice(SorensenDescriptor device)
        {
            // The descriptor's InitialCurrent becomes the controller's current limit.
            var sorensenDev = new SorensenController(device.InitialVoltage, device.InitialCurrent)
            {
                Name = device.Name ?? string.Empty
            };

            try
            {
                // A disabled descriptor still yields a controller, but unopened and not connected,
                // so ValidateDevice rejects commands to it.
                if (!device.Enabled)
                    return sorensenDev;

                sorensenDev.Open(device.Connection.COMPort, device.Connection.Baudrate);
                this.OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(sorensenDev));
            }
            catch (Exception ex)
            {
                this.OnDeviceOpenError?.Invoke(this, new DeviceErrorEventArgs($"Sorensen open device error ex: {ex.Message}", ex));
                Log.Error(ex, "Error occurred opening Sorensen");
            }

            // Returned even after an open failure, in which case IsConnected stays false and the
            // error is reported only through the event and log.
            return sorensenDev;
        }

        private void ValidateDevice(int devIdx)
        {
            if (devIdx >= this.DevCount)
                throw new IndexOutOfRangeException($"Sorensen index {devIdx} is out of range from the device collection. Col count: {this.DevCount}");

            if (!this.DevCollection[devIdx].IsConnected)
                throw new InvalidOperationException($"Sorensen at index {devIdx} is not connected.");
        }

        /// <summary>
        /// Device 0 is the default, so single-supply setups need no index.
        /// </summary>
        public void SetVoltage(double voltage, int devIdx = 0)
        {
            ValidateDevice(devIdx);
            DevCollection[devIdx].SetVoltage(voltage);
        }

        public void SetCurrentLimit(double currentLimit, int devIdx = 0)
        {
            ValidateDevice(devIdx);
            DevCollection[devIdx].SetCurrentLimit(currentLimit);
        }

        public override event EventHandler OnDeviceConnected;

        public override event EventHandler OnDeviceDisconnected;

        public override event EventHandler OnDeviceOpenError;

        public override event EventHandler OnDeviceCloseError;
    }
}

/*
 * Drives a bench power supply over a serial port using text commands that end in a carriage
 * return. Open creates the port and runs Initialize, which clears status, resets, turns the output
 * on, then sets the current limit and the initial voltage. Each setter writes a value, reads the
 * programmed setpoint back and compares it within 0.2, while the getters query measured values.
 * Every port exchange goes through two helpers that hold COMLock, so a query and its reply are
 * never interleaved with another caller. Close turns the output off and zeroes limit and voltage
 * before closing and disposing the port.
 */
using System;
using IDEA.CommonModels;
using IDEA.Comm.Uart;
using IDEA.Hardware.Devices;
using Serilog;
using IDEA.Extensions;

namespace SorensenManager.Devices
{
    public class SorensenController : Device
    {
        private const string cmdSourceCurrent = "SOUR:CURR";
        private const string cmdSourceVoltage = "SOUR:VOLT";
        private const string cmdMeasureCurrent = "MEAS:CURR";
        private const string cmdMeasureVoltage = "MEAS:VOLT";
        private const string cmdOutputState = "OUTP:STAT";
        /// <summary>
        /// These three commands already carry their terminator, while the SOUR, MEAS and OUTP
        /// prefixes are combined with a value or "?" and "\r" at each call site.
        /// </summary>
        private const string cmdSerialNumber = "*IDN?\r";
        private const string cmdClear = "*CLS\r";
        private const string cmdReset = "*RST\r";

        /// <summary>
        /// Stays null until Open runs, and every send or query helper uses it, so Open must come
        /// first.
        /// </summary>
        private Uart Uart { get; set; }

        private double InitialVoltage { get; }
        private double CurrentLimit { get; }
        public override HardwareDeviceType DeviceType => HardwareDeviceType.POWER_SUPPLY_SORENSEN;

        private readonly object COMLock = new();

        /// <summary>
        /// The default limit of 33 equals the upper bound that SetCurrentLimit accepts, so
        /// Initialize passes the range check with defaults.
        /// </summary>
        public SorensenController(double initialVoltage = 0.0, double currentLimit = 33.0)
        {
            Uart = null;
            InitialVoltage = initialVoltage;
            CurrentLimit = currentLimit;
            IsConnected = false;
        }

        public void Open(string com, int baudrate = 19200)
        {
            // The same carriage return that ends every command is given to the port as its third
            // argument.
            Uart = new Uart(com, baudrate, "\r")
            {
                ReadTimeout = 2000,
            };

            Initialize();
            // Set only after Initialize returns, so a failed initialization leaves the controller
            // reporting not connected.
            IsConnected = true;
        }

        public void Close()
        {
            // Does nothing when Open was never called or the port is already closed.
            if (Uart != null && Uart.IsOpen)
            {
                // Each shutdown step has its own try, so a failure in one is logged and the later
                // steps still run before the port is closed.
                try
                {
                    SetOutputState(false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Close set ouput state error.");
                }

                try
                {
                    SetCurrentLimit(0.0);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Close current limit error.");
                }

                try
                {
                    SetVoltage(0.0);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Close voltage to zero error.");
                }

                Uart.Close();
                Uart.Dispose();
            }
        }

        /// <summary>
        /// The lock covers both the send and the read of the reply, so two threads cannot take each
        /// other's answers.
        /// </summary>
        private string SendReceiveString(string payload)
        {
            lock (COMLock)
            {
                return Uart.SendReceiveStringEx(payload);
            }
        }

        private void SendString(string payload)
        {
            lock (COMLock)
            {
                Uart.SendString(payload);
            }
        }

        private void Initialize()
        {
            try
            {
                Clear();
                Reset();

                // The output is switched on after the reset and before the limit and voltage are
                // written.
                SetOutputState(true);

                SetCurrentLimit(CurrentLimit);
                SetVoltage(InitialVoltage);
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, prefixed with the method tag, so callers see
                // nested tags such as "[Initialize] ex: [SetVoltage] ex: ...".
                throw new Exception("[Initialize] ex: " + ex.Message);
            }
        }

        public string GetSerialNumber()
        {
            try
            {
                return SendReceiveString(cmdSerialNumber);
            }
            catch (Exception ex)
            {
                throw new Exception("[GetSerialNumber] ex: " + ex.Message);
            }
        }

        private void Reset()
        {
            try
            {
                SendString(cmdReset);
            }
            catch (Exception ex)
            {
                throw new Exception("[Reset] ex: " + ex.Message);
            }
        }

        private void Clear()
        {
            try
            {
                SendString(cmdClear);
            }
            catch (Exception ex)
            {
                throw new Exception("[Clear] ex: " + ex.Message);
            }
        }

        private void SetOutputState(bool state)
        {
            // OUTP:STAT takes 1 or 0 rather than ON or OFF here.
            int iState = state ? 1 : 0;

            try
            {
                SendString($"{cmdOutputState} {iState}\r");
            }
            catch (Exception ex)
            {
                throw new Exception("[SetOutputState] ex: " + ex.Message);
            }

            // The 150 wait follows every output switch, including the one in Close before the
            // limit and voltage are zeroed.
            System.Threading.Thread.Sleep(150);
        }

        private bool IsInTolerance(double value, double expectedValue, double tolerance)
        {
            // Both bounds are inclusive: expected 12 with tolerance 0.2 accepts 11.8 through 12.2,
            // so a read-back of 12.25 fails.
            if (expectedValue + tolerance >= value && value >= expectedValue - tolerance)
                return true;
            return false;
        }

        public void SetVoltage(double voltageToSet)
        {
            // Range 0 to 33 inclusive is checked before any port traffic, and these exceptions are
            // thrown outside the try, so they carry no method tag.
            if (voltageToSet > 33)
                throw new Exception("Voltage upper limit is 33V.");

            if (voltageToSet < 0)
                throw new Exception("Voltage lower limit is 0V.");

            try
            {
                // The number is formatted with the current culture by string interpolation, giving
                // for example "SOUR:VOLT 12.5\r".
                SendString($"{cmdSourceVoltage} {voltageToSet}\r");
                // The query reads back the programmed setpoint, not the measured output, which
                // GetVoltage reads instead.
                string voltage = SendReceiveString($"{cmdSourceVoltage}?\r");

                // Errors here, including the tolerance failure, are rewrapped with a method tag; the
                // inner exception is kept only as its message.
                double setVoltage = voltage.Parse<double>();

                if (!IsInTolerance(setVoltage, voltageToSet, 0.2))
                    throw new Exception($"Could not set voltage @ {voltageToSet}V. Current Voltage: {setVoltage}V.");
            }
            catch (Exception ex)
            {
                throw new Exception("[SetVoltage] ex: " + ex.Message);
            }
        }

        public double GetVoltage()
        {
            try
            {
                // MEAS returns what the supply measures, which can differ from the setpoint under
                // load or while current limited.
                string voltage = SendReceiveString($"{cmdMeasureVoltage}?\r");

                return voltage.Parse<double>();
            }
            catch (Exception ex)
            {
                throw new Exception("[GetVoltage] ex: " + ex.Message);
            }
        }

        public void SetCurrentLimit(double currentToSet)
        {
            if (currentToSet > 33)
                throw new Exception("Current upper limit is 33A.");

            if (currentToSet < 0)
                throw new Exception("Current lower limit is 0A.");

            try
            {
                SendString($"{cmdSourceCurrent} {currentToSet}\r");
                string current = SendReceiveString($"{cmdSourceCurrent}?\r");

                double setCurrent = current.Parse<double>();

                // Same 0.2 inclusive window as SetVoltage, but the message omits the value read
                // back.
                if (!IsInTolerance(setCurrent, currentToSet, 0.2))
                    throw new Exception($"Could not set current @ {currentToSet} A.");
            }
            catch (Exception ex)
            {
                // The tag is "[SetCurrent]", not the method name.
                throw new Exception("[SetCurrent] ex: " + ex.Message);
            }
        }

        public double GetCurrent()
        {
            try
            {
                string current = SendReceiveString($"{cmdMeasureCurrent}?\r");

                return current.Parse<double>();
            }
            catch (Exception ex)
            {
                throw new Exception("[GetCurrent] ex: " + ex.Message);
            }
        }
    }
}

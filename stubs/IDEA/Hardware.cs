// Replaces the framework's hardware model (IDEA.CommonModels, IDEA.Hardware) for this project:
// only the members that src/ calls, plus the host's two calls on a device service.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Extensions;
using IDEA.Hardware.Devices;

namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        POWER_SUPPLY_SORENSEN,
    }
}

namespace IDEA.CommonModels.Interfaces
{
    /// <summary>
    /// The serialized form of a device descriptor: its values by key, as invariant text.
    /// </summary>
    public interface IHardwareSerializableDescriptor
    {
        Dictionary<string, string> Data { get; }
    }
}

namespace IDEA.CommonModels.Connection
{
    public class Rs232ConnectionDescriptor
    {
        public string COMPort { get; set; }
        public int Baudrate { get; set; }
    }
}

namespace IDEA.Hardware.Descriptors
{
    public class Rs232DeviceDescriptor : IHardwareSerializableDescriptor, INotifyPropertyChanged
    {
        private const string _nameKey = "name";
        private const string _enabledKey = "enabled";
        private const string _comPortKey = "comPort";
        private const string _baudrateKey = "baudrate";

        public Dictionary<string, string> Data { get; } = new();
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public Rs232ConnectionDescriptor Connection { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public Rs232DeviceDescriptor(IHardwareSerializableDescriptor devDesc)
        {
            Data = new Dictionary<string, string>(devDesc.Data);
        }

        public Rs232DeviceDescriptor(Rs232ConnectionDescriptor connection, HardwareDeviceType deviceType)
        {
            Connection = connection;
        }

        public virtual void UpdateEditableData()
        {
            Name = GetDataValue<string>(_nameKey);
            Enabled = GetDataValue<bool>(_enabledKey);
            Connection = new Rs232ConnectionDescriptor
            {
                COMPort = GetDataValue<string>(_comPortKey),
                Baudrate = GetDataValue<int>(_baudrateKey),
            };
        }

        public virtual void UpdateSerializableData()
        {
            SetDataValue(_nameKey, Name);
            SetDataValue(_enabledKey, Enabled);
            SetDataValue(_comPortKey, Connection.COMPort);
            SetDataValue(_baudrateKey, Connection.Baudrate);
        }

        protected T GetDataValue<T>(string key)
        {
            return Data.TryGetValue(key, out string value) ? value.Parse<T>() : default;
        }

        protected void SetDataValue(string key, object value)
        {
            Data[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace IDEA.Hardware.Devices
{
    public abstract class Device
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public bool IsConnected { get; protected set; }
        public abstract HardwareDeviceType DeviceType { get; }
    }

    public class DeviceConnectionEventArgs(string address, object state) : EventArgs
    {
        public string Address { get; } = address;
        public object State { get; } = state;
    }

    public class DeviceOpenedEventArgs(Device device) : EventArgs
    {
        public Device Device { get; } = device;
    }

    public class DeviceErrorEventArgs(string message, Exception exception) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
    }
}

namespace IDEA.Hardware.Services
{
    public abstract class DeviceService<TDevice, TDescriptor> where TDevice : Device
    {
        public List<TDevice> DevCollection { get; } = new();
        public int DevCount => DevCollection.Count;
        public abstract HardwareDeviceType DeviceType { get; }

        public abstract event EventHandler OnDeviceConnected;
        public abstract event EventHandler OnDeviceDisconnected;
        public abstract event EventHandler OnDeviceOpenError;
        public abstract event EventHandler OnDeviceCloseError;

        protected abstract TDevice OpenDevice(TDescriptor device);
        protected abstract void KillDevice(TDevice device);

        /// <summary>
        /// Opens the descriptors in order and keeps every device returned, so that indexes match
        /// the configuration.
        /// </summary>
        public void OpenDevices(IEnumerable<TDescriptor> descriptors)
        {
            foreach (TDescriptor descriptor in descriptors)
                DevCollection.Add(OpenDevice(descriptor));
        }

        public void CloseDevices()
        {
            foreach (TDevice device in DevCollection)
                KillDevice(device);
            DevCollection.Clear();
        }
    }
}

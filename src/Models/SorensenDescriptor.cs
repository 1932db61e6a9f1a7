/*
 * Holds the stored settings for one power supply: its RS-232 connection plus an initial voltage
 * and an initial current. UpdateEditableData runs the base step, then copies both values out of
 * the serialized data under their keys, and UpdateSerializableData runs the base step, then writes
 * them back under the same keys. The service passes InitialCurrent to the controller as its
 * current limit.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels;
using IDEA.Hardware.Descriptors;
using IDEA.CommonModels.Connection;

namespace SorensenManager.Models
{
    public class SorensenDescriptor : Rs232DeviceDescriptor
    {
        /// <summary>
        /// These keys must match between the read in UpdateEditableData and the write in
        /// UpdateSerializableData, or saved values are lost.
        /// </summary>
        private const string _initialVoltageKey = "initialVoltage";
        private const string _initialCurrentKey = "initialCurrent";

        private double _initialVoltage;
        private double _initialCurrent;

        public double InitialVoltage
        {
            get
            {
                return _initialVoltage;
            }
            set
            {
                // Writes go through the base SetProperty rather than straight to the field.
                SetProperty(ref _initialVoltage, value);
            }
        }

        public double InitialCurrent
        {
            get
            {
                return _initialCurrent;
            }
            set
            {
                SetProperty(ref _initialCurrent, value);
            }
        }

        public SorensenDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
        {
        }

        /// <summary>
        /// Sets the device type to POWER_SUPPLY_SORENSEN so the descriptor pairs with the
        /// controller and service of that type.
        /// </summary>
        public SorensenDescriptor(Rs232ConnectionDescriptor connection, double initialVoltage, double initialCurrent)
            : base(connection, HardwareDeviceType.POWER_SUPPLY_SORENSEN)
        {
            InitialVoltage = initialVoltage;
            InitialCurrent = initialCurrent;
        }

        public override void UpdateEditableData()
        {
            base.UpdateEditableData();

            InitialVoltage = GetDataValue<double>(_initialVoltageKey);
            InitialCurrent = GetDataValue<double>(_initialCurrentKey);
        }

        public override void UpdateSerializableData()
        {
            base.UpdateSerializableData();

            SetDataValue(_initialVoltageKey, InitialVoltage);
            SetDataValue(_initialCurrentKey, InitialCurrent);
        }
    }
}

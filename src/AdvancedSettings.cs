using System.ComponentModel;

namespace PCFirmwareLoader
{
    /// <summary>
    /// The settings of the Advanced settings window. They apply to programming only while that
    /// window is open.
    /// </summary>
    public class AdvancedSettings : INotifyPropertyChanged
    {
        uint serialNumber;
        internal uint hardwareId;

        public event PropertyChangedEventHandler PropertyChanged;

        public uint SerialNumber
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SerialNumber"));
            }
        }

        public uint HardwareId
        {
            get { return hardwareId; }
        }

        public bool AutoResetAndIncrementSerialNumber { get; set; }

        public bool ApplyAdvancedSettings { get; set; }
    }
}

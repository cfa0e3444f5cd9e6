/*
 * Holds Bluetooth device data: an address and name fixed at construction, and connection details
 * in four public strings that stay null until assigned.
 */
using System;
namespace BTC4148DotNetInterface
{
    public class BtDeviceInfo
    {
        public BtDeviceInfo(string macAddress, string friendlyName)
        {
            this.MacAddress = macAddress;
            this.FriendlyName = friendlyName;
        }
        public String MacAddress { get; private set; }
        public String FriendlyName { get; private set; }
    }

    public class BtConnectionInfo
    {
        public string RemoteDeviceBtAddress;
        public string ProfileText;
        public string CodecText;
        /// <summary>
        /// Kept as text like the other fields; nothing here parses or range-checks it.
        /// </summary>
        public string SampleRate;
    }
}

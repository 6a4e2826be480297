// Stand-in for DotRas.RasDevice (the RAS devices installed in Windows). The stand-in reports the
// WAN miniports that a Windows installation has for its VPN tunnel types.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DotRas
{
    public sealed class RasDevice
    {
        private readonly string name;
        private readonly RasDeviceType deviceType;

        private RasDevice(string name, RasDeviceType deviceType)
        {
            this.name = name;
            this.deviceType = deviceType;
        }

        public string Name
        {
            get { return this.name; }
        }

        public RasDeviceType DeviceType
        {
            get { return this.deviceType; }
        }

        /// <summary>
        /// Lists the installed devices: one VPN miniport per tunnel type.
        /// </summary>
        public static ReadOnlyCollection<RasDevice> GetDevices()
        {
            List<RasDevice> devices = new List<RasDevice>();
            devices.Add(new RasDevice("WAN Miniport (PPTP)", RasDeviceType.Vpn));
            devices.Add(new RasDevice("WAN Miniport (L2TP)", RasDeviceType.Vpn));
            devices.Add(new RasDevice("WAN Miniport (SSTP)", RasDeviceType.Vpn));
            devices.Add(new RasDevice("WAN Miniport (IKEv2)", RasDeviceType.Vpn));
            return new ReadOnlyCollection<RasDevice>(devices);
        }
    }
}

/*
 * Picks the terminal adapter for a device from its connection and protocol types and returns one
 * shared instance per adapter kind. The simulator wins first, then IP, then serial, and any other
 * combination throws NotSupportedException.
 */
using BravoLia.Core.Models;

namespace BravoLia.Hardware.Tpe
{
    public static class TpeAdapterFactory
    {
        private static readonly SimulatedTpeAdapter _simulatedAdapter = new();
        private static readonly GenericEthernetIpTpeAdapter _ethernetAdapter = new();
        private static readonly SerialComTpeAdapter _serialAdapter = new();

        public static ITpeProviderAdapter GetAdapter(TpeDevice device)
        {
            if (device == null) return _simulatedAdapter;

            // Null types count as SIMULATOR. Because IP is checked before serial, a USB_SERIAL
            // device whose protocol contains IP gets the Ethernet adapter.
            string connType = device.ConnectionType?.ToUpperInvariant() ?? "SIMULATOR";
            string proto = device.ProtocolType?.ToUpperInvariant() ?? "SIMULATOR";

            if (connType == "SIMULATOR" || proto == "SIMULATOR")
                return _simulatedAdapter;

            if (connType == "ETHERNET_IP" || connType == "WIFI_IP" || proto.Contains("IP"))
                return _ethernetAdapter;

            if (connType == "USB_SERIAL" || proto.Contains("SERIAL") || proto.Contains("CONCERT"))
                return _serialAdapter;

            throw new NotSupportedException($"Type de connexion TPE non pris en charge : {device.ConnectionType} / {device.ProtocolType}.");
        }
    }
}

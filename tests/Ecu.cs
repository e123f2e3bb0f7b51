using System.Collections.Generic;
using System.Linq;
using CarExchangeStorageLib;
using ECUType = ML2Mini.ECUHelper.ECUType;

namespace ML2Mini.Tests
{
    /// <summary>ECU helpers as the form makes them, and the packets of the storages they build.</summary>
    internal static class Ecu
    {
        private static ML2Mini form;

        public static ECUHelper Create(ECUType type)
        {
            if (form == null)
                form = new ML2Mini();
            return (ECUHelper)Harness.Call(form, "CreateEcuHelper", type);
        }

        /// <summary>Created, its protocol loaded on an opened adapter, and told it is connected.</summary>
        public static ECUHelper Connected(ECUType type)
        {
            ECUHelper helper = Create(type);
            CarAPIUtilities.CarAPIUtilities api = new CarAPIUtilities.CarAPIUtilities();
            api.OpenDevice(CarAPILib.DeviceType.Adapter, "#13682", "#13696");
            helper.Connect(api);
            string message;
            helper.OnECUConnected(out message);
            return helper;
        }

        /// <summary>The request packet of each item, scripted items resolved.</summary>
        public static IPacket[] Requests(IExchangeStorage storage)
        {
            return Items(storage).Select(item => ((IGeneralExchangeData)Resolve(item)).Request).ToArray();
        }

        public static IExchangeData[] Items(IExchangeStorage storage)
        {
            return Enumerable.Range(0, (int)storage.count).Select(i => (IExchangeData)storage.get_Items((uint)i)).ToArray();
        }

        public static IExchangeData Resolve(IExchangeData item)
        {
            return item is IScriptableExchangeData scripted ? scripted.exchangeData : item;
        }

        public static byte[] Data(IPacket packet)
        {
            return (byte[])packet.data;
        }

        /// <summary>The script events of the items that only carry one (the script commands).</summary>
        public static string[] Commands(IExchangeStorage storage, string eventName = "#4598")
        {
            return Items(storage).Select(item => (item as IScriptableExchangeData)?.GetScriptEventByName(eventName)).ToArray();
        }

        /// <summary>The standard CRC-32 (reflected, 0xEDB88320, final inversion) of a range.</summary>
        public static uint Crc32(byte[] data, int offset, int length)
        {
            uint crc = uint.MaxValue;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }

        public static List<IExchangeStorage> NewSequence()
        {
            return new List<IExchangeStorage>();
        }
    }
}

// Stand-in for DiscoAPILib, the licence dongle device. A plain stand-in: no dongle is attached
// here, so InitEx always answers false and there is nothing to read.
namespace DiscoAPILib
{
    public enum DeviceOpenMode { ReadOnly, ReadWrite }

    public enum DeviceUpdateMode { None, NoUpdate }

    public interface IDevice
    {
        bool InitEx(ref string name, ref string password, DeviceOpenMode openMode, DeviceUpdateMode updateMode);
        object ReadData();
        object GUID { get; }
        void Close();
        void Uninit();
    }

    public class CoDiscoAPIClass : IDevice
    {
        public bool InitEx(ref string name, ref string password, DeviceOpenMode openMode, DeviceUpdateMode updateMode) { return false; }
        public object ReadData() { return null; }
        public object GUID => null;
        public void Close() { }
        public void Uninit() { }
    }
}

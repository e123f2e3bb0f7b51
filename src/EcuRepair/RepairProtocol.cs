using EcuProtocol4;
using ML2Mini;

namespace EcuRepair
{
    /// <summary>
    /// M7.9.8 repair: the flash writer of the M7.9.8 refuses this type, so the whole M7.9.x image
    /// goes over KWP2000 as for the M7.9.7, boot area and CRC checks included.
    /// </summary>
    internal class RepairProtocol : EcuWriteProtocol
    {
        public RepairProtocol(ECUHelper.ECUType ecuType) : base(ecuType)
        {
        }
    }
}

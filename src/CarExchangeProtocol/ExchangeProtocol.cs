using EcuProtocol4;
using ML2Mini;

namespace CarExchangeProtocol
{
    /// <summary>
    /// EMS3132: written like the M7.9.7 beside it in the list, with the KWP2000 erase, transfer
    /// and CRC check of EcuWriteProtocol.
    /// </summary>
    internal class ExchangeProtocol : EcuWriteProtocol
    {
        public ExchangeProtocol(ECUHelper.ECUType ecuType) : base(ecuType)
        {
        }
    }
}

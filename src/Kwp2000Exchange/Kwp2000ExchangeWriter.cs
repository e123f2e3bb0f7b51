/*
 * Builds KWP2000 request/response exchange records and adds them to an exchange storage. It
 * follows the same path as the ISO-TP writer: WriteToStorage, then WriteToStorageWithData, then
 * BuildExchangeData, with an optional scriptable wrapper. The differences are that it has no
 * addresses and has an optional additional-length flag, which is fixed at construction.
 */
using CarExchangeStorageLib;
using IExchangeStorage = CarExchangeStorageLib.IExchangeStorage;
using CarAPILib;
using ML2Mini;

namespace Kwp2000Exchange
{
    internal class Kwp2000ExchangeWriter
    {
        /// <summary>
        /// This constructor leaves useAdditionalLength at its default of false.
        /// </summary>
        public Kwp2000ExchangeWriter(KWP2000Packet_PacketType packetType)
        {
            this.packetType = packetType;
        }

        KWP2000Packet_PacketType packetType;

        /// <summary>
        /// Runs the one-argument constructor first to set the packet type, then stores the flag.
        /// </summary>
        public Kwp2000ExchangeWriter(KWP2000Packet_PacketType packetType, bool useAdditionalLength) : this(packetType)
        {

            this.useAdditionalLength = useAdditionalLength;
        }
        bool useAdditionalLength;

        /// <summary>
        /// Same as WriteToStorageWithData with a null verification mask.
        /// </summary>
        public bool WriteToStorage(IExchangeStorage storage, byte serviceId, byte[] requestData, byte[] responseData, bool scriptable)
        {
            return WriteToStorageWithData(storage, serviceId, requestData, responseData, null, scriptable);
        }

        /// <summary>
        /// With scriptable true, the wrapper is added in place of the bare exchange. The result is
        /// true on every path that returns.
        /// </summary>
        public bool WriteToStorageWithData(IExchangeStorage storage, byte serviceId, byte[] requestData, byte[] responseData, byte[] verificationMask, bool scriptable)
        {
            IScriptableExchangeData scriptableData;
            if (scriptable == true)
            {
                scriptableData = new CoScriptableExchangeDataClass();
                scriptableData.exchangeData = BuildExchangeData(serviceId, requestData, responseData, verificationMask);
                storage.AddItem((IExchangeData)scriptableData);
            }
            else
            {
                storage.AddItem(BuildExchangeData(serviceId, requestData, responseData, verificationMask));
            }
            return true;
        }

        public IExchangeData BuildExchangeData(byte serviceId, byte[] requestData, byte[] responseData, byte[] verificationMask)
        {
            IExchangeData exchangeData;
            exchangeData = new CoExchangeDataClass();

            IKWP2000Packet request;
            request = new CoKWP2000PacketClass();

            request.KWP2000Type = packetType;
            request.SID = serviceId;
            // UseAdditionalLength is only ever set to true here; when the flag is false, it is
            // left as it was when the packet was created.
            if (useAdditionalLength == true)
            {
                request.UseAdditionalLength = true;

            }
            // With null requestData, the exchange has no Request, but the unattached request still
            // serves as the base for the response.
            if (requestData != null)
            {
                request.data = requestData;
                ((IGeneralExchangeData)exchangeData).Request = (IPacket)request;
            }

            if (responseData != null)
            {
                IKWP2000Packet response;

                // Created from the configured request, so SID, type and length settings must be
                // assigned before this call.
                response = (IKWP2000Packet)(request.CreateEmptyPositiveResponse());
                response.data = responseData;
                // The mask takes effect only when responseData is non-null.
                if (verificationMask != null)
                {
                    response.IsEqualOption_DataVerificationMask = verificationMask;
                }
                ((IGeneralExchangeData)exchangeData).Response = (IPacket)response;
            }
            return exchangeData;
        }

    }

}

/*
 * Builds ISO-TP request/response exchange records and adds them to an exchange storage. The
 * constructor fixes the packet type and target address type, while the target and source addresses
 * are optional and go onto the request only once set through their properties. WriteToStorage
 * passes no mask to WriteToStorageWithData, which calls BuildExchangeData and adds the result
 * either bare or inside a scriptable wrapper. BuildExchangeData configures the request first and
 * then creates the response from it.
 */
using CarExchangeStorageLib;
using IExchangeStorage = CarExchangeStorageLib.IExchangeStorage;
using CarAPILib;
using ML2Mini;
using ScriptAPILib;

namespace IsoTpExchange
{
    internal class IsoTpExchangeWriter
    {

        /// <summary>
        /// These two values are assigned only here, so every packet this writer builds carries the
        /// same type and target address type.
        /// </summary>
        public IsoTpExchangeWriter(ISOTPPacket_PacketType packetType, ISOTPPacket_TargetAddressType targetAddressType)
        {
            this.packetType = packetType;
            this.targetAddressType = targetAddressType;
        }

        ISOTPPacket_PacketType packetType;
        ISOTPPacket_TargetAddressType targetAddressType;

        /// <summary>
        /// Any assignment, even 0, marks the address as present; until then BuildExchangeData
        /// leaves the request's TargetAddress unassigned.
        /// </summary>
        public ushort TargetAddress
        {
            get { return targetAddress; }
            set
            {
                targetAddress = value;
                hasTargetAddress = true;
            }
        }
        ushort targetAddress;
        /// <summary>
        /// This flag, not the address value, tells an unset address apart from one set to 0.
        /// </summary>
        bool hasTargetAddress = false;

        public ushort SourceAddress
        {
            get { return sourceAddress; }
            set
            {
                sourceAddress = value;
                hasSourceAddress = true;
            }
        }
        /// <summary>
        /// Writing this public field directly does not set hasSourceAddress, so BuildExchangeData
        /// uses it only after the SourceAddress setter has run.
        /// </summary>
        public ushort sourceAddress;
        bool hasSourceAddress = false;

        /// <summary>
        /// Same as WriteToStorageWithData with a null verification mask.
        /// </summary>
        public bool WriteToStorage(IExchangeStorage storage, byte serviceId, byte[] requestData, byte[] responseData, bool scriptable)
        {
            return WriteToStorageWithData(storage, serviceId, requestData, responseData, null, scriptable);
        }

        /// <summary>
        /// When scriptable is true, the stored item is the CoScriptableExchangeDataClass wrapper
        /// holding the built exchange, cast to IExchangeData. The result is true on every path that
        /// returns.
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

            IISOTPPacket request;
            request = new CoISOTPPacketClass();

            request.ISOTPPacketType = packetType;

            request.TargetAddressType = targetAddressType;

            // Addresses are copied only when they were set through their properties.
            if (hasTargetAddress == true)
            {
                request.TargetAddress = targetAddress;
            }
            if (hasSourceAddress == true)
            {
                request.SourceAddress = sourceAddress;
            }
            request.SID = serviceId;

            // With null requestData, the request is still built and used below to create the
            // response, but the exchange gets no Request, which gives a response-only record.
            if (requestData != null)
            {
                request.data = requestData;
                ((IGeneralExchangeData)exchangeData).Request = (IPacket)request;
            }

            if (responseData != null)
            {
                IISOTPPacket response;

                // The response is created from the already configured request, so the type,
                // address and SID assignments above must come first.
                response = (IISOTPPacket)(request.CreateEmptyPositiveResponse());
                response.data = responseData;
                // A mask is applied only together with response data; with null responseData it is
                // ignored.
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

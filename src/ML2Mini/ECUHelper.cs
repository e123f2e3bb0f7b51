using System;
using System.Collections.Generic;
using CarExchangeStorageLib;

namespace ML2Mini
{
    /// <summary>
    /// The base of every ECU helper: it names the functions the ECU type offers, gives the
    /// protocol description handed to the adapter, and builds the exchange sequences.
    /// </summary>
    public abstract class ECUHelper
    {
        public enum ECUType
        {
            GROUP_ME17_9_7,
            ME17_9_7_VAZ,
            ME17_9_7_UAZ_M_E3,
            ME17_9_7_UAZ_ME_E3,
            ME17_9_7_UAZ_M_ME_E4,
            ME17_9_7_Repair,
            ME17_9_71,
            M7_9_7,
            EMS3132,
            GROUP_M7_9_8,
            M7_9_8,
            M7_9_8_Repair,
            GROUP_M74,
            M74_CAN,
            M74_5,
            M74_5_CAN,
            M74_5_Repair,
            GROUP_M75,
            M75,
            M75_Repair,
            GROUP_Mikas12,
            Mikas12,
            Mikas12_Repair,
            GROUP_M86,
            M86_NoProtect,
            M86_Protect,
            M86_Protect_Repair,
            GROUP_Delphi,
            Delphi_MR140,
            Delphi_HV240,
            Delphi_MR140_Repair,
            Delphi_HV240_Repair,
            Delphi_MT05_2
        }

        /// <summary>Read is the default value, so an unset slot of a functions array reads as Read.</summary>
        public enum ECUFunctions
        {
            Read,
            Write,
            Utilities
        }

        protected ECUType ecuType;

        protected CarAPIUtilities.CarAPIUtilities api;

        public event EventHandler<ErrorEventArgs> OnError;

        protected ECUHelper(ECUType ecuType)
        {
            this.ecuType = ecuType;
        }

        public abstract ECUFunctions[] ecuFunctions { get; }

        public ECUFunctions[] ECUFunctionSupport()
        {
            return ecuFunctions;
        }

        public abstract string GetProtocolData();

        /// <summary>
        /// Keeps the adapter and hands this helper's protocol description to its protocol manager.
        /// </summary>
        public bool Connect(CarAPIUtilities.CarAPIUtilities api)
        {
            this.api = api;
            return api.protocolManager.LoadProtocol(GetProtocolData());
        }

        /// <summary>A connected helper needs the adapter that Connect kept.</summary>
        public virtual bool OnECUConnected(out string message)
        {
            message = null;
            return api != null;
        }

        public virtual bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object fileName)
        {
            return false;
        }

        public virtual bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object fileName)
        {
            return false;
        }

        public virtual bool GenerateUtilitiesSequence(ref List<IExchangeStorage> sequence, object parameter)
        {
            return false;
        }

        public void FireOnError(ErrorEventArgs args)
        {
            OnError?.Invoke(this, args);
        }

        /// <summary>Byte index of value, 0 being the lowest.</summary>
        public static byte GetByte(uint value, int index)
        {
            return (byte)(value >> (8 * index));
        }
    }
}

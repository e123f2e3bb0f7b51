/*
 * Builds a scriptable exchange data object, tags it with a script event when an event value is
 * given, and adds it to the given storage. The helpers take plain object parameters and cast them
 * to the library interfaces only at the point of use.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace ExchangeStorageClient
{   
    partial class ExchangeStorageWriter
    {
        public bool SendExchangeData(CarExchangeStorageLib.IExchangeStorage storage, string eventValue)
        {   
            CarExchangeStorageLib.CoScriptableExchangeData exchangeData = new CarExchangeStorageLib.CoScriptableExchangeDataClass();

            // A null or empty value only skips the event; the data object is still added to
            // storage.
            if (IsEmptyString((eventValue)) == false)
            {
                // The event name comes from the localized string table, not from the caller.
                SetScriptEvent(exchangeData, StringTable.LocalizedStrings.GetString(4598), (eventValue));
            }

            AddExchangeItem(storage, exchangeData);
            // The result is true on every path that returns; failures from the casts or storage
            // calls surface as exceptions instead.
            return true;
        }

        internal static bool IsEmptyString(object value)
        {
            return String.IsNullOrEmpty((string)value);
        }

        internal static void SetScriptEvent(object exchangeData, object eventName, object eventValue)
        {
            ((CarExchangeStorageLib.IScriptableExchangeData)exchangeData).SetScriptEventByName((string)eventName, (string)eventValue);
        }

        internal static void AddExchangeItem(object storage, object exchangeData)
        {
            ((CarExchangeStorageLib.IExchangeStorage)storage).AddItem((CarExchangeStorageLib.IExchangeData)exchangeData);
        }
    }
}

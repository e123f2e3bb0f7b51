/*
 * Event data that reports an error as a kind plus a text description. Both values are set once in
 * the constructor, because the setters are private. GeneralError is the only kind defined.
 */
using System;

using CarExchangeStorageLib;
using CarAPILib;

namespace ML2Mini
{
    public class ErrorEventArgs : EventArgs
    {
        public enum ErrorType
        {
            GeneralError
        }

        ErrorType error;
        public ErrorType type
        {
            get { return error; }

            private set { error = value; }
        }
        
        String errorDescription;
        
        public string description
        {
            get { return errorDescription; }
            private set { errorDescription = value; }
        }
        

        /// <summary>
        /// The description is stored as given, with no check for null or empty text.
        /// </summary>
        public ErrorEventArgs(ErrorType errorType, String errorDescription)
        {
            type = errorType;
            description = errorDescription;
        }
    }


}

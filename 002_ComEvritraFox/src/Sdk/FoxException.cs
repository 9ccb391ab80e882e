using System;
namespace Com.Evritra.Fox.Sdk
{
    /// <summary>
    ///  This exception is fired by FoxServiceSdk,which can be caught by upper-layers.
    ///  It is used for distinguish FoxServiceSdk exception and other general programming exceptions.
    /// </summary>
    public class FoxException : Exception
    {
        private int _errorCode;

        /// <summary>
        /// Construct function.
        /// </summary>
        /// <param name="errorCode">To specify the reason of the exception.</param>
        public FoxException(int errorCode)
        {
            // The code comes from FoxError and is the only detail this exception carries; callers
            // branch on ErrorCode.
            _errorCode = errorCode;
        }

        /// <summary>
        /// Get errorMsg
        /// </summary>
        public override String Message
        {
            // No message goes to the base constructor, so the text is the default Exception
            // message followed by the code.
            get { return base.Message + " Com.Evritra.Fox.Sdk.FoxException. ErrorCode=" + _errorCode; }
        }
        /// <summary>
        /// Get ErrorCode
        /// </summary>
        public int ErrorCode
        {
            get { return _errorCode; }
        }
    }
}

using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Service;
using System;
namespace Com.Evritra.Fox.Sdk {
    /// <summary>
    /// FoxServiceFactory is the factory class to create the <c>FoxServiceManager</c> instance.
    /// This class is singleton.
    /// </summary>
    public class FoxServiceFactory 
    {
        private FoxServiceFactory() {}

        /// <summary>
        ///  To determined log save path. example=@"C:\ProgramData\Evritra\FoxService\Log\FoxSerivceSdk.log"
        /// </summary>
        /// <param name="folder">target folder</param>
        public static void setLogFolder(String folder)
        {
            // The manager's constructor loads the log config once, on the first
            // getFoxServiceManager. Set the folder before that call.
            Utility.LOGFOLDER = folder;
        }

        /// <summary>
        /// Get a FoxServiceManager instance.
        /// </summary>
        /// <returns>
        ///  The FoxServiceManager singleton
        /// </returns>
        public static FoxServiceManager getFoxServiceManager()
        {
            // Every call returns the same instance; the first call builds it and loads the log
            // config.
            return FoxServiceManagerImpl.Instance;
        }
    }
}

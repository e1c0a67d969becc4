/*
 * Gives the rest of the program static entry points to the settings store and holds the shared
 * objects that every read fills and returns. The static constructor runs the create step once, on
 * first use of the class, before any read or update goes through.
 */
using System;
using System.Data.SQLite;
using System.Windows.Forms;
using EFUtilities;

namespace EFCryptoDB
{
    internal class EFCryptoDBLib
    {
        internal static EFCryptoCOMSettingsDB efCryptoDB = new EFCryptoCOMSettingsDB();
        /// <summary>
        /// These three objects are what the reads return, so all callers hold the same instances
        /// and each read overwrites their fields.
        /// </summary>
        internal static EFCryptoCOMSettingsDBM.EFCryptoCOMSettings efCryptoCOMSettings = new EFCryptoCOMSettingsDBM.EFCryptoCOMSettings();
        internal static EFCryptoCOMSettingsDBM.EFTransportSettings efTransportSettings = new EFCryptoCOMSettingsDBM.EFTransportSettings();
        internal static EFCryptoCOMSettingsDBM.EFCryptoInfo efCryptoinfo = new EFCryptoCOMSettingsDBM.EFCryptoInfo();
        

        /// <summary>
        /// If creation throws, the error is logged and a message box blocks until the user closes
        /// it; then the exception is rethrown. The runtime does not rerun a failed static
        /// constructor, so every later use of EFCryptoDBLib throws TypeInitializationException.
        /// </summary>
        static EFCryptoDBLib()
        {
            try
            {
                efCryptoDB.EFCryptoCOMSettingsDBCreate();
                EFLogger.log.Info("EFCrypto Database loaded OK");
            }
            catch (Exception e)
            {
                EFLogger.log.Fatal("EFCryptoDBLib loading error: {0}", e.Message);
                MessageBox.Show("ccFiscal configuration file not found", "ccFiscal Error");
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);

            }
        }
        public static EFCryptoCOMSettingsDBM.EFCryptoCOMSettings EFCryptoCOMSettingsDBRead()
        {
            return efCryptoDB.EFCryptoCOMSettingsDBRead();
        }
        public static void EFCryptoCOMSettingsDBUpdate(EFCryptoCOMSettingsDBM.EFCryptoCOMSettings efCryptoCOMSettings)
        {
            efCryptoDB.EFCryptoCOMSettingsDBUpdate(efCryptoCOMSettings);
        }

        public static EFCryptoCOMSettingsDBM.EFCryptoInfo EFCryptoInfoDBRead()
        {
            return efCryptoDB.EFCryptoInfoDBRead();
        }
        public static void EFCryptoInfoUpdate(EFCryptoCOMSettingsDBM.EFCryptoInfo info)
        {
            efCryptoDB.EFCryptoInfoUpdate(info);
        }

        public static EFCryptoCOMSettingsDBM.EFTransportSettings EFTransportSettingsDBRead()
        {
            return efCryptoDB.EFTransportSettingsDBRead();
        }
        public static void EFTransportSettingsDBUpdate(EFCryptoCOMSettingsDBM.EFTransportSettings transportSettting)
        {
            efCryptoDB.EFTransportSettingsDBUpdate(transportSettting);
        }
    }
}

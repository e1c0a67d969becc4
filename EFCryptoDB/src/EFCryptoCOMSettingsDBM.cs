/*
 * Plain data objects that the settings store fills on read and takes on update: a transport key
 * and port, COM timeout, baud rate and port, and seven text fields. The first two start with the
 * values the create method writes to new files, while the third starts with every field null.
 */
namespace EFCryptoDB
{
    class EFCryptoCOMSettingsDBM
    {
        internal class EFTransportSettings
        {
            public string EFTransportKey { get; set; } = "";
            /// <summary>
            /// Matches the port literal written into a new transport file; a change here does not
            /// reach that literal.
            /// </summary>
            public int EFTransportPort { get; set; } = 1408;
        }

        internal class EFCryptoCOMSettings
        {
            public int EFCryptoCOMTimeout { get; set; } = 10000;
            public int EFCryptoCOMBaudRate { get; set; } = 9600;
            public int EFCryptoCOMPort { get; set; } = 1;
        }
        internal class EFCryptoInfo
        {
            public string securityModuleCertificate { get; set; }
            public string symmetricKeyReceiptDocuments { get; set; }
            public string symmetricKeyReceiptDocumentsSignature { get; set; }
            public string symmetricKeyFiscalPreOrderDocument { get; set; }
            public string symmetricKeyFiscalPreOrderDocumentSignature { get; set; }
            public string settings { get; set; }
            public string settingsSignature { get; set; }
        }
    }
}

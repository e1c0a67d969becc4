using System;
using System.Linq;
using System.Reflection;
using EFCryptoCommunication;
using EFCryptoDB;
using NLog;
using EFUtilities;

namespace zalriFen
{
    /// <summary>
    ///  klasa podstawowa z funkcjami udostępnionymi dla zewnętrznych wywołań
    /// </summary>
    public class ZalriFen
    {
        /// <summary>
        /// obiekt biblioteki EFCryptoCommunication do komunikacji z modułem bezpieczeństwa
        /// </summary>
        internal static EFCryptoCommunicationLib cryptoCommunication;

        /// <summary>
        /// obiekt biblioteki EFCryptoDB (b. poj.) do łączenia się z bazą i pobierania danych z bazy EFCryptoDBSQLite.sqlite 
        /// </summary>
        internal static EFCryptoDBLib efCryptoDB;



        /// <summary>
        /// Statyczny konstruktor, zdefiniowany tylko tutaj
        /// </summary>
        static ZalriFen()
        {
            // Runs once, before the first call to any public method, so the first caller pays for
            // logger, environment checks and opening the database and communication layer.
            try
            {
                // logger musi być zainicjowany jako pierwszy, by mógł zalogować ewentualne zdarzenia w procedurach inicjujących dll
                EFLogger.EFLogInit();
                // This is the version of this library's own assembly, not of the calling program.
                string prjVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                EFLogger.log.Info("******************** zalriFen {0} loading ******************************", prjVersion);

                // The environment checks run before either library object is created; if one
                // throws, control jumps to the catch, which rethrows.
                EFUtilities.EFUtilities.CheckNetVersion();
                EFUtilities.EFUtilities.CheckTransportModule();

                // If this constructor throws, the catch below rethrows, so the type does not load.
                ZalriFen.efCryptoDB = new EFCryptoDBLib();
                cryptoCommunication = new EFCryptoCommunicationLib();

                EFLogger.log.Info("******************** zalriFen Loaded OK ******************************", prjVersion);
                EFLogger.log.Info(" ");
                EFLogger.log.Info(" ");
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the type does not load: every call
                // then throws TypeInitializationException carrying this exception.
                Logger nlog = LogManager.GetCurrentClassLogger();
                nlog.Fatal("ZalriFen Init FAIL: {0} ", ex.Message);
                nlog.Fatal("******************** zalriFen CLOSING ******************************");
                EFLogger.log.Info(" ");
                EFLogger.log.Info(" ");
                throw;
            }
        }

        //**********************************************************************
        static void Main()
        {
            Console.WriteLine("START");

            Console.WriteLine("END");
            // Keeps the console window open until Enter is pressed.
            Console.ReadLine();
        }

        /// <summary>
        /// Turns each pair of characters into one byte, high nybble first, e.g. "1aFF" gives {
        /// 0x1A, 0xFF }. Upper and lower case are both accepted. With an odd length the last
        /// character is dropped, and an empty string gives an empty array.
        /// </summary>
        static byte[] ParseHex(string text)
        {
            // Only '0'-'9' and 'a'-'f' (after lowering) map to 0-15; no character is rejected.
            Func<char, int> parseNybble = c => c >= '0' && c <= '9' ? c - '0' : char.ToLower(c) - 'a' + 10;
            return Enumerable.Range(0, text.Length / 2)
            .Select(x => (byte)((parseNybble(text[x * 2]) << 4) | parseNybble(text[x * 2 + 1])))
            .ToArray();
        }
        /// <summary>
        ///   wysłanie polecenia do modułu bezpieczeństwa, by wykonał reset procesora
        /// </summary>
        /// <returns> potwierdzenie wykonania </returns>
        public static int SMReset()
        {
            // Each public method below hands its argument to cryptoCommunication unchanged and
            // returns its result as is, without checks of its own.
            return cryptoCommunication.SMReset();            
        }

        /// <summary>
        ///  zmiana szybkości transmisji
        /// </summary>
        /// <param name="newSpeed">prędkość</param>
        /// <returns>result  int </returns>
        public static int SMChangeSpeed(UInt16 newSpeed)
        {
            return cryptoCommunication.SMChangeSpeed(newSpeed);            
        }

        /// <summary>
        ///  zapytanie do modułu o status
        /// </summary>
        /// <returns>aktualny status modułu bezpieczeństwa</returns>
        public static string SMGetStatus()
        {
            
            // Returns the status as a string, as reported by the module.
            return cryptoCommunication.SMGetStatus();
        }


        /// <summary>
        ///  zapytanie do modułu o dane odczytane z pliku SM_Data
        /// </summary>
        /// <returns>dane odczytane z karty Sm</returns>
        public static string GetSMData()
        {
            return cryptoCommunication.GetSMData();
        }

        /// <summary>
        /// pobranie dokumentu z ostatnim limitem offline wykorzystanym na urządzeniu
        /// </summary>
        public static string SMGetOfflineLimits()
        {
            return cryptoCommunication.SMGetOfflineLimits();
        }


        /// <summary>
        /// Returns data on the last document signed, as supplied by cryptoCommunication.
        /// </summary>
        public static string SMGetLastSignedDocData()
        {
            return cryptoCommunication.SMGetLastSignedDocData();
        }

        //**********************************************************************
        /// <summary>
        /// wysłanie polecenia do modułu SM by podpisał dokument
        /// </summary>
        /// <param name="requestJson">żądanie podpisu w formacie json</param>
        /// <returns>odpowiedź modułu SM</returns>
        public static string SMSignDoc(string requestJson)
        {
            // The JSON is forwarded as given; no format checks are made here.
            return cryptoCommunication.SMSignDoc(requestJson);
        }

        /// <summary>
        ///   wysłanie komendy w celu wysłania kryptogramu
        /// </summary>
        /// <param name="requestJson">pola json>VMIData, AIData, SMCertfificate, SMSignature</param>
        public static string SMSendCryptoFromVMI(string requestJson)
        {
            return cryptoCommunication.SMSendCryptoFromVMI(requestJson);
        }

        /// <summary>
        /// pobranie ustawień modułu SM do przesłania do VMI
        /// </summary>
         public static string SMGetSMSettingsToSendToVMI()
        {
            return cryptoCommunication.SMGetSMSettingsToSendToVMI();
        }

        /// <summary>
        ///  wywolanie w module SM generowania kluczy AES
        /// </summary>
        /// <param name="requestJson">"CertificateVMI"</param>
        /// <returns>komunikat z modułu sm</returns>
        public static string SMGenerateAESKeys(string requestJson)
        {
            return cryptoCommunication.SMGenerateAESKeys(requestJson);
        }


        public static string SMSetIDs(string requestJson)
        {
            return cryptoCommunication.SMSetIDs(requestJson);
        }

        public static string SMSetAIID(string securityModuleIdentificationNo)
        {
            return cryptoCommunication.SMSetAIID(securityModuleIdentificationNo);
        }

        public static string SMSend_iEKA_Root_SM_Certificate(string request)
        {            
            return cryptoCommunication.SMSend_iEKA_Root_SM_Certificate(request);
        }

        public static string SMSend_iEKA_Root_DP_Certificate(string request)
        {            
            return cryptoCommunication.SMSend_iEKA_Root_DP_Certificate(request);
        }

        public static string SMSend_VMI_CRT_Certificate(string request)
        {            
            return cryptoCommunication.SMSend_VMI_CRT_Certificate(request);
        }

        public static string SMSend_AI_SM_CA_Certificate(string request)
        {            
            return cryptoCommunication.SMSend_AI_SM_CA_Certificate(request);
        }

        public static string SMGenerateRSAKeys()
        {
            return cryptoCommunication.SMGenerateRSAKeys();
        }


        /// <summary>
        /// The path is passed through unchanged; how it is used is decided by cryptoCommunication.
        /// </summary>
        public static string SMGetCertificateCSR(string path)
        {
            return cryptoCommunication.SMGetCertificateCSR(path);
        }

        public static string SMSendSMCertificate(string requestJson)
        {
            return cryptoCommunication.SMSendSMCertificate(requestJson);
        }


        public static string SMStart_ROOT_SM_CRT_Update()
        {
            return cryptoCommunication.SMStart_ROOT_SM_CRT_Update();
        }
        public static string SMStart_ROOT_DP_CRT_Update()
        {
            return cryptoCommunication.SMStart_ROOT_DP_CRT_Update();
        }

        public static string SMStart_VMI_CRT_Update()
        {
            return cryptoCommunication.SMStart_VMI_CRT_Update();
        }

        public static string SMStart_AI_CRT_Update()
        {
            return cryptoCommunication.SMStart_AI_CRT_Update();
        }

        public static string SMStart_SM_CRT_Update()
        {
            return cryptoCommunication.SMStart_SM_CRT_Update();
        }

        public static string SMStart_Suspend()
        {
            return cryptoCommunication.SMStart_Suspend();
        }

        public static string SMStart_Deregister()
        {
            return cryptoCommunication.SMStart_Deregister();
        }

        public static string SMChangeCompanyCode(string request)
        {
            return cryptoCommunication.SMChangeCompanyCode(request);
        }

        public static string SMConfirm_AES_Keys()
        {
            return cryptoCommunication.SMConfirm_AES_Keys();
        }

        public static string SMGetSM_CRT(string path)
        {
            return cryptoCommunication.SMGetSM_CRT(path);
        }

        public static string GetSMTechnicalData()
        {
            return cryptoCommunication.GetSMTechnicalData();
        }

        public static string SMSetHardwareSoftware(string requestJson)
        {
            return cryptoCommunication.SMSetHardwareSoftware(requestJson);
        }
    }
}

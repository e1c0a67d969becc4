/*
 * Gives the module library one entry object whose constructor fills the static port field that
 * EFCommunicationUtils reads on every exchange, and whose methods pass their arguments unchanged
 * to EFCryptoCommands and return that result as is. Because the field is static, all instances and
 * all commands share one port, and constructing the class again reassigns it from
 * EFCryptoSerialPort.Instance and calls Open once more. SMReset and SMChangeSpeed return an int,
 * and every other function returns a string.
 */
using System;
using EFUtilities;

namespace EFCryptoCommunication
{
    /// <summary>
    /// The object ZalriFen creates once and calls for every function; each method hands on to EFCryptoCommands.
    /// </summary>
    internal class EFCryptoCommunicationLib
    {
        /// <summary>
        /// The module's port, read (and replaced) by the commands; null or closed gives 770 there.
        /// </summary>
        internal static EFCryptoSerialPort cryptoSerialPort;

        /// <summary>
        /// Takes the shared port and opens it. A missing or unusable port is logged and not
        /// rethrown, so ZalriFen still loads: every command then answers 770 through
        /// CheckEFCryptPortIsOpen, and SMReset tries the port again.
        /// </summary>
        internal EFCryptoCommunicationLib()
        {
            // Both steps sit in one try: if Instance itself throws, the field keeps its earlier
            // value (null on the first construction), and commands then fail with 770 rather than
            // a null reference.
            try
            {
                cryptoSerialPort = EFCryptoSerialPort.Instance;
                // If Open throws, the field already holds the port, which stays closed, so IsOpen
                // is false and CheckEFCryptPortIsOpen still reports 770.
                cryptoSerialPort.Open();
            }
            catch (Exception e)
            {
                // Only one level is unwrapped: a wrapped failure logs its inner exception's
                // message, and any other logs its own.
                EFLogger.log.Fatal("EFCryptoCommunicationLib port open FAIL: {0}", (e.InnerException ?? e).Message);
            }
        }

        /// <summary>
        /// No port check happens here; each command in EFCryptoCommands meets the closed or missing
        /// port on its own.
        /// </summary>
        public int SMReset() => EFCryptoCommands.SMReset();
        public int SMChangeSpeed(ushort speed) => EFCryptoCommands.SMChangeSpeed(speed);
        public string SMGetStatus() => EFCryptoCommands.SMGetStatus();
        public string GetSMData() => EFCryptoCommands.GetSMData();
        public string SMGetOfflineLimits() => EFCryptoCommands.SMGetOfflineLimits();
        public string SMGetLastSignedDocData() => EFCryptoCommands.SMGetLastSignedDocData();
        public string SMSignDoc(string requestJson) => EFCryptoCommands.SMSignDoc(requestJson);
        public string SMSendCryptoFromVMI(string requestJson) => EFCryptoCommands.SMSendCryptoFromVMI(requestJson);
        public string SMGetSMSettingsToSendToVMI() => EFCryptoCommands.SMGetSMSettingsToSendToVMI();
        public string SMGenerateAESKeys(string requestJson) => EFCryptoCommands.SMGenerateAESKeys(requestJson);
        public string SMSetIDs(string requestJson) => EFCryptoCommands.SMSetIDs(requestJson);
        /// <summary>
        /// The identification number travels as a plain string, not inside a request object like
        /// the neighbouring calls.
        /// </summary>
        public string SMSetAIID(string securityModuleIdentificationNo) => EFCryptoCommands.SMSetAIID(securityModuleIdentificationNo);
        public string SMSend_iEKA_Root_SM_Certificate(string requestJson) => EFCryptoCommands.SMSend_iEKA_Root_SM_Certificate(requestJson);
        public string SMSend_iEKA_Root_DP_Certificate(string requestJson) => EFCryptoCommands.SMSend_iEKA_Root_DP_Certificate(requestJson);
        public string SMSend_VMI_CRT_Certificate(string requestJson) => EFCryptoCommands.SMSend_VMI_CRT_Certificate(requestJson);
        public string SMSend_AI_SM_CA_Certificate(string requestJson) => EFCryptoCommands.SMSend_AI_SM_CA_Certificate(requestJson);
        public string SMGenerateRSAKeys() => EFCryptoCommands.SMGenerateRSAKeys();
        /// <summary>
        /// The path is a folder: the example passes its working directory and then reads
        /// cash_register_security_module_certificate.csr from it.
        /// </summary>
        public string SMGetCertificateCSR(string path) => EFCryptoCommands.SMGetCertificateCSR(path);
        public string SMSendSMCertificate(string requestJson) => EFCryptoCommands.SMSendSMCertificate(requestJson);
        public string SMStart_ROOT_SM_CRT_Update() => EFCryptoCommands.SMStart_ROOT_SM_CRT_Update();
        public string SMStart_ROOT_DP_CRT_Update() => EFCryptoCommands.SMStart_ROOT_DP_CRT_Update();
        public string SMStart_VMI_CRT_Update() => EFCryptoCommands.SMStart_VMI_CRT_Update();
        public string SMStart_AI_CRT_Update() => EFCryptoCommands.SMStart_AI_CRT_Update();
        public string SMStart_SM_CRT_Update() => EFCryptoCommands.SMStart_SM_CRT_Update();
        public string SMStart_Suspend() => EFCryptoCommands.SMStart_Suspend();
        public string SMStart_Deregister() => EFCryptoCommands.SMStart_Deregister();
        public string SMChangeCompanyCode(string requestJson) => EFCryptoCommands.SMChangeCompanyCode(requestJson);
        public string SMConfirm_AES_Keys() => EFCryptoCommands.SMConfirm_AES_Keys();
        public string SMGetSM_CRT(string path) => EFCryptoCommands.SMGetSM_CRT(path);
        public string GetSMTechnicalData() => EFCryptoCommands.GetSMTechnicalData();
        public string SMSetHardwareSoftware(string requestJson) => EFCryptoCommands.SMSetHardwareSoftware(requestJson);
    }
}

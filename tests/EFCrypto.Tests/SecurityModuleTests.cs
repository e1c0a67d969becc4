using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using EFCryptoDB;
using Newtonsoft.Json.Linq;
using Xunit;
using zalriFen;

namespace EFCrypto.Tests
{
    /// <summary>
    /// The serial line to the security module stand-in: socat joins a pty linked as /dev/ttyS41 to
    /// the stand-in (stubs/SecurityModule/run-socat.sh; built beforehand). The test process itself
    /// must run with LD_PRELOAD=stubs/SecurityModule/libtiocm.so. Also makes the test CA, VMI and
    /// AI certificates with openssl.
    /// </summary>
    public sealed class ModuleLine : IDisposable
    {
        public const string Port = "/dev/ttyS41"; // stored port 42 (EFCryptoFixture)
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "efcrypto-" + Guid.NewGuid().ToString("N"));
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        Process socat;

        public ModuleLine()
        {
            Directory.CreateDirectory(Dir);
            Sh("for n in rootsm rootdp ai vmi; do openssl req -x509 -newkey rsa:2048 -nodes -keyout $n.key -out $n.crt -subj /CN=$n -days 365 2>/dev/null || exit 1; done");
        }

        static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "stubs/SecurityModule/run-socat.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        public void Sh(string script)
        {
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + script + "\"") { WorkingDirectory = Dir, UseShellExecute = false });
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, script);
        }

        /// <summary>A new module (fresh state) on the line.</summary>
        public void Start()
        {
            Stop();
            socat = Process.Start(new ProcessStartInfo("sh", Path.Combine(Root, "stubs/SecurityModule/run-socat.sh") + " " + Port) { UseShellExecute = false });
            for (int i = 0; i < 200 && !File.Exists(Port); i++)
                Thread.Sleep(25);
        }

        /// <summary>SIGTERM lets socat remove the link, so the port is gone.</summary>
        public void Stop()
        {
            if (socat == null)
                return;
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
            socat.WaitForExit(5000);
            socat = null;
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Jobs A2–A10 through ZalriFen's public functions against the module stand-in, each on a
    /// freshly started module, and the error paths they rest on.
    /// </summary>
    [Collection("EFCrypto")]
    public class SecurityModuleTests : IClassFixture<ModuleLine>
    {
        const int WrongState = 0x6985, BadData = 0x6A80, BadSignature = 0x6982;
        readonly ModuleLine line;
        readonly uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public SecurityModuleTests(ModuleLine line) => this.line = line;

        static JObject Reply(string json, int errorCode = 0)
        {
            var j = JObject.Parse(json);
            Assert.Equal(errorCode, (int)j["errorCode"]);
            return j;
        }

        static bool Bit(JObject j, int n) => (bool)j["status"][n];
        static byte[] Bytes(JToken t) => Convert.FromBase64String((string)t);

        string Crt(string name) => "{\"sertPath\":\"" + Path.Combine(line.Dir, name) + "\",\"date_Time\":" + now + ",\"timeZone\":120}";
        X509Certificate2 Cert(string name) => new X509Certificate2(Path.Combine(line.Dir, name));

        void Fresh()
        {
            line.Start();
            Assert.Equal(0, ZalriFen.SMReset());
        }

        void SetIDs() => Reply(ZalriFen.SMSetIDs("{\"securityModuleRegistrationNo\":1001,\"cashRegisterRegistrationNo\":2002,\"personCode\":123456789}"));

        /// <summary>IDs, RSA keys, CSR signed by the Root SM CA, the five certificates, AES keys.</summary>
        void SetUp()
        {
            SetIDs();
            Reply(ZalriFen.SMGenerateRSAKeys());
            Reply(ZalriFen.SMGetCertificateCSR(line.Dir));
            File.WriteAllText(Path.Combine(line.Dir, "sm.csr"), File.ReadAllText(line.Dir + "\\cash_register_security_module_certificate.csr"));
            line.Sh("openssl x509 -req -in sm.csr -CA rootsm.crt -CAkey rootsm.key -CAcreateserial -out sm.crt -days 365 2>/dev/null");
            Reply(ZalriFen.SMSend_iEKA_Root_SM_Certificate(Crt("rootsm.crt")));
            Reply(ZalriFen.SMSend_iEKA_Root_DP_Certificate(Crt("rootdp.crt")));
            Reply(ZalriFen.SMSend_AI_SM_CA_Certificate(Crt("ai.crt")));
            Reply(ZalriFen.SMSend_VMI_CRT_Certificate(Crt("vmi.crt")));
            Reply(ZalriFen.SMSendSMCertificate(Crt("sm.crt")));
            Reply(ZalriFen.SMGenerateAESKeys("{\"date_Time\":" + now + ",\"timeZone\":120}"));
            Reply(ZalriFen.SMConfirm_AES_Keys());
        }

        string Doc(uint number, uint tax, uint sales)
        {
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("receipt " + number))).Replace("-", "");
            return "{\"cashRegisterRegistrationNo\":2002,\"personCode\":123456789,\"documentType\":2,\"documentNumber\":" + number +
                ",\"Z_Nr\":1,\"Dok_pam_Nr\":" + number + ",\"date_Time\":" + (now + number) + ",\"timeZone\":120,\"totalSalesTaxAmount\":" + tax +
                ",\"totalSalesAmount\":" + sales + ",\"totalPayoutAmount\":0,\"documentHash\":\"" + hash + "\"}";
        }

        [Fact] // A2
        public void ResetAndSpeedChangeStoreTheNewRate()
        {
            Fresh();
            Assert.Equal(0x90, ZalriFen.SMChangeSpeed(19200)); // an accepted speed answers 0x90, as SMChangeSpeed sets it
            Assert.Equal(19200, EFCryptoDBLib.EFCryptoCOMSettingsDBRead().EFCryptoCOMBaudRate);
            Reply(ZalriFen.SMGetStatus());
            Assert.Equal(0x90, ZalriFen.SMChangeSpeed(9600));
            Assert.Equal(0, ZalriFen.SMReset());
        }

        [Fact] // A3
        public void StatusFlagsFollowTheSetupSteps()
        {
            Fresh();
            var s = Reply(ZalriFen.SMGetStatus());
            Assert.True((bool)s["id"] && (bool)s["neregistruotas"] && (bool)s["RSA_raktai"] && (bool)s["AES_raktai"]);
            SetUp();
            s = Reply(ZalriFen.SMGetStatus());
            Assert.False((bool)s["id"] || (bool)s["neregistruotas"] || (bool)s["RSA_raktai"] || (bool)s["sm_CRT"] || (bool)s["vmi_CRT"] || (bool)s["AES_raktai"]);
            Assert.True((bool)s["vmi_nustatymai"] && (bool)s["sm_settings_RQ"]);
        }

        [Fact] // A4
        public void DataReadsIncludeBothSignedDocuments()
        {
            Fresh();
            SetUp();
            var before = Reply(ZalriFen.SMGetOfflineLimits());
            Reply(ZalriFen.SMSignDoc(Doc(1, 21, 121)));
            Reply(ZalriFen.SMSignDoc(Doc(2, 42, 242)));
            var d = Reply(ZalriFen.GetSMData());
            Assert.Equal((2, 2, 363, 63, 363), ((int)d["receiptQuantity"], (int)d["receiptDocumentNumber"], (int)d["TotalSalesAmount"], (int)d["TotalSalesTaxAmount"], (int)d["gtSales"]));
            Assert.Equal(Cert("sm.crt").GetCertHash(), Bytes(d["SM_CRT_ID"]));
            Assert.Equal((int)before["Liko_KV_sk"] - 2, (int)Reply(ZalriFen.SMGetOfflineLimits())["Liko_KV_sk"]);
            var last = Reply(ZalriFen.SMGetLastSignedDocData());
            Assert.Equal((2, 242, now + 2), ((int)last["documentNumber"], (int)last["totalSalesAmount"], (uint)last["date_Time"]));
            Assert.StartsWith("EFSM", (string)Reply(ZalriFen.GetSMTechnicalData())["securityModuleSeriesNo"]);
        }

        [Fact] // A5
        public void SignDocReturnsTheModulesSignatureAndFallingLimits()
        {
            Fresh();
            SetUp();
            var first = Reply(ZalriFen.SMSignDoc(Doc(1, 21, 121)));
            var second = Reply(ZalriFen.SMSignDoc(Doc(2, 42, 242)));
            Assert.Equal((int)first["Liko_KV_sk"] - 1, (int)second["Liko_KV_sk"]);
            Assert.Equal((int)first["Liko_Z_sk"], (int)second["Liko_Z_sk"]);
            var limits = Reply(ZalriFen.SMGetOfflineLimits());
            Assert.Equal(((int)limits["Liko_Z_sk"], (int)limits["Liko_Nf_sk"]), ((int)second["Liko_Z_sk"], (int)second["Liko_NF_sk"]));
            Assert.Equal(Cert("sm.crt").GetCertHash(), Bytes(second["SM_CRT_ID"]));
            Assert.NotEqual(Bytes(first["documentSignature"]), Bytes(second["documentSignature"]));
        }

        [Fact] // A6
        public void IdentitySetupShowsInSMData()
        {
            Fresh();
            SetIDs();
            Reply(ZalriFen.SMSetAIID("AI-77"));
            Reply(ZalriFen.SMChangeCompanyCode("{\"personCode\":987654321}"));
            Reply(ZalriFen.SMSetHardwareSoftware("{\"securityModuleHardware\":3,\"securityModuleSoftware\":4}"));
            var d = Reply(ZalriFen.GetSMData());
            Assert.Equal((1001, 2002, 987654321L, "AI-77".PadRight(32)), ((int)d["securityModuleRegistrationNo"], (int)d["cashRegisterRegistrationNo"], (long)d["personCode"], (string)d["securityModuleIdentificationNo"]));
            Assert.Equal((3, 4), ((int)d["securityModuleHardwareVersionID"], (int)d["securityModuleSoftwareVersionID"]));
            Assert.False((bool)Reply(ZalriFen.SMGetStatus())["ai_id"]);
        }

        [Fact] // A7
        public void KeysCsrAndOwnCertificate()
        {
            Fresh();
            SetIDs();
            Assert.False(Bit(Reply(ZalriFen.SMGenerateRSAKeys()), 7));
            Reply(ZalriFen.SMGetCertificateCSR(line.Dir));
            string csr = File.ReadAllText(line.Dir + "\\cash_register_security_module_certificate.csr");
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", csr);
            File.WriteAllText(Path.Combine(line.Dir, "sm.csr"), csr);
            line.Sh("openssl req -in sm.csr -verify -noout 2>/dev/null && openssl x509 -req -in sm.csr -CA rootsm.crt -CAkey rootsm.key -CAcreateserial -out sm.crt -days 365 2>/dev/null");
            Reply(ZalriFen.SMSend_iEKA_Root_SM_Certificate(Crt("rootsm.crt")));
            Reply(ZalriFen.SMSendSMCertificate(Crt("vmi.crt")), BadData); // not the module's key
            Assert.False(Bit(Reply(ZalriFen.SMSendSMCertificate(Crt("sm.crt"))), 8));
            Reply(ZalriFen.SMGetSM_CRT(line.Dir));
            string crt = File.ReadAllText(line.Dir + "\\cash_register_security_module_certificate.crt");
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", crt);
            Assert.Equal(Cert("sm.crt").RawData, Convert.FromBase64String(crt.Split('\n')[1].Trim()));
        }

        [Fact] // A8
        public void CaCertificatesShowThumbprintValidityAndTakeUpdates()
        {
            Fresh();
            SetUp();
            var dp = Cert("rootdp.crt");
            var d = Reply(ZalriFen.GetSMData());
            Assert.Equal(dp.GetCertHash(), Bytes(d["RootDpCRT_ID"]));
            Assert.Equal(new DateTimeOffset(dp.NotBefore).ToUnixTimeSeconds(), (long)d["RootDpCRT_From_Unix"]);
            Assert.Equal(new DateTimeOffset(dp.NotAfter).ToUnixTimeSeconds(), (long)d["RootDpCRT_To_Unix"]);
            Assert.Equal(120, (int)d["RootDpCRT_To_TimeZone"]);
            Reply(ZalriFen.SMSend_iEKA_Root_DP_Certificate(Crt("rootdp.crt")), WrongState); // held, no update started
            Reply(ZalriFen.SMStart_ROOT_SM_CRT_Update());
            Reply(ZalriFen.SMStart_ROOT_DP_CRT_Update());
            Reply(ZalriFen.SMStart_VMI_CRT_Update());
            Reply(ZalriFen.SMStart_AI_CRT_Update());
            var s = Reply(ZalriFen.SMStart_SM_CRT_Update());
            Assert.True(new[] { 2, 3, 4, 6, 8 }.All(n => Bit(s, n)));
            Assert.False(Bit(Reply(ZalriFen.SMSend_iEKA_Root_DP_Certificate(Crt("rootdp.crt"))), 2));
        }

        [Fact] // A9
        public void AesKeysAndVmiSettingsExchange()
        {
            Fresh();
            SetUp();
            var keys = Reply(ZalriFen.SMGenerateAESKeys("{\"date_Time\":" + now + ",\"timeZone\":120}"));
            File.WriteAllBytes(Path.Combine(line.Dir, "aes.bin"), Bytes(keys["symmetricKeyReceiptDocuments"]));
            line.Sh("openssl pkeyutl -decrypt -inkey vmi.key -pkeyopt rsa_padding_mode:oaep -in aes.bin -out aes.key && test $(stat -c %s aes.key) = 32");
            Assert.False(Bit(Reply(ZalriFen.SMConfirm_AES_Keys()), 10));
            Assert.Equal(now, (uint)Reply(ZalriFen.GetSMData())["AES_laikas_Unix"]);
            var settings = Reply(ZalriFen.SMGetSMSettingsToSendToVMI());
            Assert.False(Bit(settings, 13));
            line.Sh("echo vmi-settings > plain && openssl pkeyutl -encrypt -certin -inkey sm.crt -pkeyopt rsa_padding_mode:oaep -in plain -out vmi.bin && " +
                "openssl dgst -sha256 -sign vmi.key -out vmi.sig vmi.bin && openssl dgst -sha256 -sign rootdp.key -out bad.sig vmi.bin");
            string crypto = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(line.Dir, "vmi.bin")));
            Func<string, string> request = sig => "{\"settingsCryptogram\":\"" + crypto + "\",\"settingsCryptogramSignature\":\"" +
                Convert.ToBase64String(File.ReadAllBytes(Path.Combine(line.Dir, sig))) + "\",\"date_Time\":" + now + ",\"timeZone\":120}";
            Reply(ZalriFen.SMSendCryptoFromVMI(request("bad.sig")), BadSignature);
            Assert.False(Bit(Reply(ZalriFen.SMSendCryptoFromVMI(request("vmi.sig"))), 9));
        }

        [Fact] // A10
        public void SuspendTogglesAndDeregisterEndsSigning()
        {
            Fresh();
            SetUp();
            Assert.True(Bit(Reply(ZalriFen.SMStart_Suspend()), 0));
            Reply(ZalriFen.SMSignDoc(Doc(1, 21, 121)), WrongState);
            Assert.False(Bit(Reply(ZalriFen.SMStart_Suspend()), 0));
            var s = Reply(ZalriFen.SMStart_Deregister());
            Assert.True(Bit(s, 11) && Bit(s, 12));
            Reply(ZalriFen.SMSignDoc(Doc(1, 21, 121)), WrongState);
            Reply(ZalriFen.SMStart_Deregister(), WrongState);
        }

        [Fact]
        public void MalformedRequestJsonIsNotHandled()
        {
            Reply(ZalriFen.SMSetIDs("{\"securityModuleRegistrationNo\":"), 799);
        }

        [Fact]
        public void ErrorSWGivesTheModulesCode()
        {
            Fresh();
            Reply(ZalriFen.SMSignDoc(Doc(1, 21, 121)), WrongState); // no IDs, keys or certificate yet
        }

        [Fact]
        public void RefusedSpeedChangeKeepsTheStoredRate()
        {
            Fresh();
            int stored = EFCryptoDBLib.EFCryptoCOMSettingsDBRead().EFCryptoCOMBaudRate;
            Assert.Equal(771, ZalriFen.SMChangeSpeed(12345));
            Assert.Equal(stored, EFCryptoDBLib.EFCryptoCOMSettingsDBRead().EFCryptoCOMBaudRate);
            Reply(ZalriFen.SMGetStatus());
        }

        [Fact]
        public void MissingPortGives770()
        {
            Fresh();
            line.Stop();
            Assert.Equal(770, ZalriFen.SMReset());
            Reply(ZalriFen.SMGetStatus(), 770);
        }
    }
}

// Example: a typical security-module sequence through ZalriFen's public functions, printing each
// reply. The module is the stand-in joined to /dev/ttyS0 (stubs/SecurityModule/run-socat.sh); the
// test certificates (CA, VMI and the module's own from its CSR) are made at run time with openssl.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using zalriFen;

static class Program
{
    /// <summary>
    /// Runs the script through bash -c in dir and waits for it; a nonzero exit stops the example
    /// with an exception.
    /// </summary>
    static void Openssl(string dir, string script)
    {
        // The script is wrapped in double quotes, so the scripts passed here must not contain
        // double quotes themselves.
        var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + script + "\"") { WorkingDirectory = dir, UseShellExecute = false });
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception("openssl failed: " + script);
    }

    static void Show(string what, object reply) => Console.WriteLine("== " + what + ": " + reply);

    static string Cert(string dir, string name, uint now) =>
        "{\"sertPath\":\"" + Path.Combine(dir, name) + "\",\"date_Time\":" + now + ",\"timeZone\":120}";

    static string Doc(uint number, uint tax, uint sales, uint now)
    {
        // SHA-256 of "receipt N" as 64 hex characters with the dashes removed, the form
        // SHAStringToByteArray turns into 32 bytes.
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("receipt " + number))).Replace("-", "");
        // Doc(1, 21, 121, now) gives documentNumber and Dok_pam_Nr 1, totalSalesTaxAmount 21,
        // totalSalesAmount 121 and totalPayoutAmount 0.
        return "{\"cashRegisterRegistrationNo\":2002,\"personCode\":123456789,\"documentType\":2,\"documentNumber\":" + number +
            ",\"Z_Nr\":1,\"Dok_pam_Nr\":" + number + ",\"date_Time\":" + now + ",\"timeZone\":120,\"totalSalesTaxAmount\":" + tax +
            ",\"totalSalesAmount\":" + sales + ",\"totalPayoutAmount\":0,\"documentHash\":\"" + hash + "\"}";
    }

    static void Main()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zalrifen-example");
        Directory.CreateDirectory(dir);
        // Unix seconds taken once, so every certificate request carries the same time; the second
        // document adds 60.
        uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Makes four self-signed key and certificate pairs; the exit 1 makes bash stop at the
        // first failing openssl call.
        Openssl(dir, "for n in rootsm rootdp ai vmi; do openssl req -x509 -newkey rsa:2048 -nodes -keyout $n.key -out $n.crt -subj /CN=$n -days 365 2>/dev/null || exit 1; done");

        // The order matters: the CSR exists only after key generation, and sm.crt only after the
        // CA signs that CSR.
        Show("SMReset", ZalriFen.SMReset());
        Show("SMGetStatus", ZalriFen.SMGetStatus());
        Show("SMSetIDs", ZalriFen.SMSetIDs("{\"securityModuleRegistrationNo\":1001,\"cashRegisterRegistrationNo\":2002,\"personCode\":123456789}"));
        Show("SMGenerateRSAKeys", ZalriFen.SMGenerateRSAKeys());
        Show("SMGetCertificateCSR", ZalriFen.SMGetCertificateCSR(dir));
        // The CA signs the module's request (the library names the file with a Windows separator).
        File.WriteAllText(Path.Combine(dir, "sm.csr"), File.ReadAllText(dir + "\\cash_register_security_module_certificate.csr"));
        // The rootsm key signs the module's request, so sm.crt chains to the root certificate sent
        // first; -CAcreateserial writes a serial file in dir.
        Openssl(dir, "openssl x509 -req -in sm.csr -CA rootsm.crt -CAkey rootsm.key -CAcreateserial -out sm.crt -days 365 2>/dev/null");

        Show("SMSend_iEKA_Root_SM_Certificate", ZalriFen.SMSend_iEKA_Root_SM_Certificate(Cert(dir, "rootsm.crt", now)));
        Show("SMSend_iEKA_Root_DP_Certificate", ZalriFen.SMSend_iEKA_Root_DP_Certificate(Cert(dir, "rootdp.crt", now)));
        Show("SMSend_AI_SM_CA_Certificate", ZalriFen.SMSend_AI_SM_CA_Certificate(Cert(dir, "ai.crt", now)));
        Show("SMSend_VMI_CRT_Certificate", ZalriFen.SMSend_VMI_CRT_Certificate(Cert(dir, "vmi.crt", now)));
        Show("SMSendSMCertificate", ZalriFen.SMSendSMCertificate(Cert(dir, "sm.crt", now)));

        // The AES keys are generated first and then confirmed in a separate call.
        Show("SMGenerateAESKeys", ZalriFen.SMGenerateAESKeys("{\"date_Time\":" + now + ",\"timeZone\":120}"));
        Show("SMConfirm_AES_Keys", ZalriFen.SMConfirm_AES_Keys());

        Show("SMSignDoc 1", ZalriFen.SMSignDoc(Doc(1, 21, 121, now)));
        Show("SMSignDoc 2", ZalriFen.SMSignDoc(Doc(2, 42, 242, now + 60)));
        Show("GetSMData", ZalriFen.GetSMData());
        Show("SMGetLastSignedDocData", ZalriFen.SMGetLastSignedDocData());

        // Status is read again after suspending, so the two SMGetStatus replies can be compared.
        Show("SMStart_Suspend", ZalriFen.SMStart_Suspend());
        Show("SMGetStatus", ZalriFen.SMGetStatus());
    }
}

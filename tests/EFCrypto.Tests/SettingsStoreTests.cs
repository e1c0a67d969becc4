using System;
using System.Data.SQLite;
using System.IO;
using EFCryptoDB;
using EFCryptoExceptions;
using Xunit;

namespace EFCrypto.Tests
{
    [Collection("EFCrypto")]
    public class SettingsStoreTests
    {
        // Job A1, in a fresh folder of its own so that the order of tests (a speed change stores a
        // new baud rate) does not matter: first start seeds the defaults, an update reads back.
        [Fact]
        public void FirstStartWritesDefaultsAndUpdateReadsBack()
        {
            string keep = Directory.GetCurrentDirectory();
            var shared = (EFCryptoDBLib.efCryptoCOMSettings, EFCryptoDBLib.efTransportSettings, EFCryptoDBLib.efCryptoinfo);
            string dir = Path.Combine(keep, "A1-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Directory.SetCurrentDirectory(dir);
                EFCryptoDBLib.efCryptoCOMSettings = new EFCryptoCOMSettingsDBM.EFCryptoCOMSettings { EFCryptoCOMTimeout = 0, EFCryptoCOMBaudRate = 0, EFCryptoCOMPort = 0 };
                EFCryptoDBLib.efCryptoDB.EFCryptoCOMSettingsDBCreate();
                Assert.Equal(3, Directory.GetFiles(dir, "*.db3").Length);

                var com = EFCryptoDBLib.EFCryptoCOMSettingsDBRead();
                Assert.Equal((10000, 9600, 1), (com.EFCryptoCOMTimeout, com.EFCryptoCOMBaudRate, com.EFCryptoCOMPort));
                var transport = EFCryptoDBLib.EFTransportSettingsDBRead();
                Assert.Equal(("", 1408), (transport.EFTransportKey, transport.EFTransportPort));
                Assert.Equal("", EFCryptoDBLib.EFCryptoInfoDBRead().settings);

                // A NULL column fails the read with 700, and the file stays usable for the update below.
                using (var db = new SQLiteConnection("Data Source=C:\\Melnovia\\Databases\\EFCryptoSetttings.db3;Version=3;"))
                {
                    db.Open();
                    new SQLiteCommand("UPDATE EFCryptoCOMSettings SET EFCryptoCOMPort = NULL", db).ExecuteNonQuery();
                }
                Assert.Equal(700, Assert.Throws<EFCryptoException>(() => EFCryptoDBLib.EFCryptoCOMSettingsDBRead()).efCryptoErrorCode);

                EFCryptoDBLib.EFCryptoCOMSettingsDBUpdate(new EFCryptoCOMSettingsDBM.EFCryptoCOMSettings { EFCryptoCOMTimeout = 2500, EFCryptoCOMBaudRate = 57600, EFCryptoCOMPort = 3 });
                EFCryptoDBLib.EFTransportSettingsDBUpdate(new EFCryptoCOMSettingsDBM.EFTransportSettings { EFTransportKey = "k1", EFTransportPort = 1500 });
                EFCryptoDBLib.EFCryptoInfoUpdate(new EFCryptoCOMSettingsDBM.EFCryptoInfo { settings = "s", settingsSignature = "sig" });

                com = EFCryptoDBLib.EFCryptoCOMSettingsDBRead();
                Assert.Equal((2500, 57600, 3), (com.EFCryptoCOMTimeout, com.EFCryptoCOMBaudRate, com.EFCryptoCOMPort));
                transport = EFCryptoDBLib.EFTransportSettingsDBRead();
                Assert.Equal(("k1", 1500), (transport.EFTransportKey, transport.EFTransportPort));
                var info = EFCryptoDBLib.EFCryptoInfoDBRead();
                Assert.Equal(("s", "sig"), (info.settings, info.settingsSignature));
            }
            finally
            {
                Directory.SetCurrentDirectory(keep);
                (EFCryptoDBLib.efCryptoCOMSettings, EFCryptoDBLib.efTransportSettings, EFCryptoDBLib.efCryptoinfo) = shared;
                Directory.Delete(dir, true);
            }
        }

        // A first start that cannot make the settings table (a folder holds the name of the file's
        // journal) keeps ZalriFen from loading, so every call reports the failed start, and leaves
        // no half-made file for the next start to skip. In a domain of its own, as a type that
        // failed to load stays so.
        [Fact]
        public void FailedFirstStartIsReportedByEveryCallAndLeavesNoFile()
        {
            string keep = Directory.GetCurrentDirectory();
            string dir = Path.Combine(keep, "start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "C:\\Melnovia\\Databases\\EFCryptoSetttings.db3-journal"));
            var domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Directory.SetCurrentDirectory(dir);
                Assert.Throws<TypeInitializationException>(() => domain.DoCallBack(() => zalriFen.ZalriFen.SMReset()));
                Assert.False(File.Exists("C:\\Melnovia\\Databases\\EFCryptoSetttings.db3"));
            }
            finally
            {
                Directory.SetCurrentDirectory(keep);
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }
    }
}

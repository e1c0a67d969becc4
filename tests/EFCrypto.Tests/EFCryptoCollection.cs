using System;
using System.IO;
using Xunit;

// The library keeps its port, settings and databases in static state: every test class joins the one
// collection "EFCrypto" and nothing runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EFCrypto.Tests
{
    /// <summary>
    /// Runs before the first test touches the library: the working folder (where the settings
    /// databases are created, file names with backslashes on Linux) is the test output folder,
    /// without databases from an earlier run; the stored port is 42 (/dev/ttyS41), where the
    /// device tests link the module stand-in, clear of any real port.
    /// </summary>
    public class EFCryptoFixture
    {
        public EFCryptoFixture()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            foreach (var db in Directory.GetFiles(".", "*.db3"))
                File.Delete(db);
            var com = EFCryptoDB.EFCryptoDBLib.EFCryptoCOMSettingsDBRead();
            com.EFCryptoCOMPort = 42;
            EFCryptoDB.EFCryptoDBLib.EFCryptoCOMSettingsDBUpdate(com);
        }
    }

    [CollectionDefinition("EFCrypto")]
    public class EFCryptoCollection : ICollectionFixture<EFCryptoFixture> { }
}

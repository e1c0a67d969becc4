using System;
using System.IO;
using Resto.Front.Api;
using Resto.Front.Api.DravoRia.LocalStorage;
using Resto.Front.Api.DravoRia.LocalStorage.Models;
using Xunit;

namespace DravoRia.Tests
{
    // Local storage of pre-bill numbers (job B8 rests on it), through Storage over the SQL CE stand-in.
    [Collection("Host")]
    public class StorageTests
    {
        private static string NewDataFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "dravoria-" + Guid.NewGuid().ToString("N"));
            PluginContext.Integration.DataStorageDirectoryPath = folder;
            return folder;
        }

        [Fact]
        public void PreBillListIsAddedReadReplacedAndRemoved()
        {
            NewDataFolder();
            var orderId = Guid.NewGuid();
            new Storage().TryAddCheque(new Cheque { OrderId = orderId, BillList = "{\"119\":50.0}" });

            var storage = new Storage();
            Assert.Equal("{\"119\":50.0}", storage.TryGetCheque(orderId).BillList);
            Assert.Null(storage.TryGetCheque(Guid.NewGuid()));

            storage.TryAddCheque(new Cheque { OrderId = orderId, BillList = "{\"119\":50.0,\"120\":70.5}" });
            Assert.Equal("{\"119\":50.0,\"120\":70.5}", storage.TryGetCheque(orderId).BillList);

            storage.RemoveCheque(orderId);
            Assert.Null(storage.TryGetCheque(orderId));
        }

        [Fact]
        public void MissingDatabaseFileIsMadeAfresh()
        {
            var folder = NewDataFolder();
            var file = Path.Combine(folder, "Resto.Front.Api.DravoRia", "CALVAVEXIntegrationPluginStorage.sdf");
            var orderId = Guid.NewGuid();
            new Storage().TryAddCheque(new Cheque { OrderId = orderId, BillList = "{\"5\":10.0}" });
            Assert.True(File.Exists(file));

            File.Delete(file);
            var storage = new Storage();

            Assert.True(File.Exists(file));
            Assert.Null(storage.TryGetCheque(orderId));
        }
    }
}

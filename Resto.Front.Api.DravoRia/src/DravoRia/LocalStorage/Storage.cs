/*
 * Sets up a local SQL Server Compact database file in the integration's data storage directory,
 * under a subfolder named after this assembly. It exposes get, add and remove operations for
 * per-order cheque rows. The constructor builds the file path and connection string, creates the
 * folders, and builds an empty database when the file is missing. Each public operation opens a
 * new StorageDataContext on a new connection, and that context also creates the database if it
 * does not exist.
 */
namespace Resto.Front.Api.DravoRia.LocalStorage
{
    using System;
    using System.Data.SqlServerCe;
    using System.IO;
    using Resto.Front.Api.DravoRia.LocalStorage.Models;

    internal class Storage
    {
        private static readonly ILog Log = PluginContext.Log;

        /// <summary>
        /// Under SQL Server Compact connection settings, the database may grow to 2048 MB, lock
        /// waits last up to 300000 ms, and changes are flushed every second.
        /// </summary>
        private const string ConnectionStringFormat = "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";
        private const string DbExtension = ".sdf";

        private string _connectionString;
        private string storageFolderPath;

        private static string DbName => "CALVAVEXIntegrationPluginStorage";

        private string DbFileName => DbName + DbExtension;

        private string DatabaseFileFullPath { get; set; }

        private static string RootFolderName => PluginContext.Integration.GetDataStorageDirectoryPath();

        private string SubFolderName => GetType().Assembly.GetName().Name;

        /// <summary>
        /// Combined once and cached, so later reads reuse the stored path.
        /// </summary>
        private string StorageFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(storageFolderPath))
                {
                    storageFolderPath = Path.Combine(RootFolderName, SubFolderName);
                }

                return storageFolderPath;
            }
        }

        public Storage()
        {
            PrepareEnvironment();
        }

        internal Cheque TryGetCheque(Guid orderId) => GetDataContext().TryGetCheque(orderId);

        internal void RemoveCheque(Guid orderId) => GetDataContext().RemoveCheque(orderId);

        internal void TryAddCheque(Cheque cheque) => GetDataContext().TryAddCheque(cheque);

        private void PrepareEnvironment()
        {
            DatabaseFileFullPath = Path.Combine(StorageFolderPath, DbFileName);
            Log.InfoFormat("Path to db: {0}", DatabaseFileFullPath);
            _connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
            Log.InfoFormat("Connection string: {0}", _connectionString);
            Log.Info("Check and open db..");
            CheckStorageFolder();
            Log.Info("Db opened");
        }

        private void CheckStorageFolder()
        {
            Directory.CreateDirectory(RootFolderName);
            Directory.CreateDirectory(StorageFolderPath);

            // An existing file is kept as it is; only a missing file leads to a new database.
            if (!File.Exists(DatabaseFileFullPath))
            {
                RecreateDatabaseAndTryRestoreDatabaseData();
            }
        }

        private void RecreateDatabaseAndTryRestoreDatabaseData()
        {
            Log.Info("Started restoring DB");
            // Opening the context already creates the database when it is missing. The connection
            // is then closed and the database is deleted and created again, leaving an empty
            // schema with no rows copied back.
            using (var oldDataContext = GetDataContext(new SqlCeConnection(_connectionString)))
            {
                Log.Info("Creating clean DB");
                oldDataContext.Connection.Close();
                oldDataContext.DeleteDatabase();
                oldDataContext.CreateDatabase();
            }
        }

        private StorageDataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("Resources.ConnectionString");
            }

            return new StorageDataContext(connection);
        }

        private StorageDataContext GetDataContext() => new StorageDataContext(new SqlCeConnection(_connectionString));
    }
}

/*
 * A LINQ to SQL context over the cheque table that creates the database on construction when it
 * does not exist. Reads go through the generic wrapper, which only logs and rethrows. Writes go
 * through the Action wrapper, which also calls SubmitChanges, so each add or remove is committed
 * within the call.
 */
namespace Resto.Front.Api.DravoRia.LocalStorage
{
    using System;
    using System.Data.Linq;
    using System.Data.SqlServerCe;
    using System.Linq;
    using Models;

    internal class StorageDataContext : DataContext
    {
        private Table<Cheque> ChequeTransactions => GetTable<Cheque>();

        public StorageDataContext(SqlCeConnection fileOrServerOrConnection)
            : base(fileOrServerOrConnection)
        {
            if (!DatabaseExists())
            {
                CreateDatabase();
                PluginContext.Log.Info("Database created");
            }
        }

        internal Cheque TryGetCheque(Guid orderId) => ExecuteDatabaseOperation(() =>
                    ChequeTransactions.Where(x => x.OrderId == orderId).FirstOrDefault());

        internal void TryAddCheque(Cheque cheque) => ExecuteDatabaseOperation(() =>
        {
            // Acts as an upsert: RemoveCheque runs through its own wrapper, so the delete is
            // submitted before the new row is queued and then submitted by the outer call.
            var chequeExist = ChequeTransactions.Where(x => x.OrderId == cheque.OrderId).FirstOrDefault();
            if (chequeExist != null)
            {
                RemoveCheque(cheque.OrderId);
            }

            ChequeTransactions.InsertOnSubmit(cheque);
        });

        internal void RemoveCheque(Guid orderId) => ExecuteDatabaseOperation(() =>
        {
            // An order with no stored row has nothing to remove.
            var cheque = TryGetCheque(orderId);
            if (cheque != null)
                ChequeTransactions.DeleteOnSubmit(cheque);
        });

        /// <summary>
        /// Reads are never submitted; failures are logged and rethrown with their stack trace kept.
        /// </summary>
        private T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Database operation failed.", e);
                throw;
            }
        }

        private void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                action.Invoke();

                SubmitChanges();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Database operation failed.", e);
                throw;
            }
        }
    }
}

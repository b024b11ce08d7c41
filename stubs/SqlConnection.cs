// Stand-in for SQL Server and its System.Data.SqlClient provider. No registry serves SQL Server,
// and the real provider logs in with Integrated Security=SSPI only on a Windows domain, so this
// keeps the server's data on disk: the server named by Data Source is a folder, a database a
// folder in it, a table a folder holding its "columns" file, a row a folder, a value a file.
using System.Data.Common;
using System.IO;
using System.Transactions;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private bool scoped;

        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            DataSource = (string)builder["Data Source"];
            Database = (string)builder["Initial Catalog"];
        }

        public string DataSource { get; }

        public string Database { get; }

        internal string Folder
        {
            get { return Path.GetFullPath(Path.Combine(DataSource, Database)); }
        }

        // The open transaction, from BeginTransaction or from the ambient TransactionScope.
        internal SqlTransaction Transaction { get; set; }

        public void Open()
        {
            if (System.Transactions.Transaction.Current != null)
            {
                Transaction = new SqlTransaction(this);
                scoped = true;
                System.Transactions.Transaction.Current.EnlistVolatile(Transaction, EnlistmentOptions.None);
            }
        }

        public SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            Transaction = new SqlTransaction(this);
            return Transaction;
        }

        public void Dispose()
        {
            // A transaction begun here and not committed rolls back; the scope ends its own.
            if (Transaction != null && !scoped)
            {
                Transaction.Rollback();
            }
        }
    }
}

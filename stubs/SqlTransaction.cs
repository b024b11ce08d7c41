// Stand-in for the transactions of SQL Server and its System.Data.SqlClient provider (see
// SqlConnection.cs). What a transaction writes, a new row's folder or a file opened for Write by
// SqlFileStream, stands under its name followed by "." and the context in hex until Commit
// renames it into place; Rollback deletes it.
using System.IO;
using System.Linq;
using System.Transactions;

namespace System.Data.SqlClient
{
    public sealed class SqlTransaction : IEnlistmentNotification
    {
        private readonly SqlConnection connection;
        private readonly string folder;

        internal SqlTransaction(SqlConnection connection)
        {
            this.connection = connection;
            folder = connection.Folder;
        }

        internal byte[] Context { get; } = Guid.NewGuid().ToByteArray();

        internal static string Suffix(byte[] context)
        {
            return "." + Convert.ToHexString(context);
        }

        public void Commit()
        {
            foreach (string entry in Pending())
            {
                string target = entry.Substring(0, entry.Length - Suffix(Context).Length);
                if (Directory.Exists(entry))
                {
                    Directory.Move(entry, target);
                }
                else
                {
                    File.Move(entry, target, true);
                }
            }
            Finish();
        }

        internal void Rollback()
        {
            foreach (string entry in Pending())
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            Finish();
        }

        // The entries that this transaction wrote in its database, the deepest first.
        private string[] Pending()
        {
            return Directory.GetFileSystemEntries(folder, "*" + Suffix(Context), SearchOption.AllDirectories)
                .OrderByDescending(entry => entry.Length).ToArray();
        }

        private void Finish()
        {
            if (connection.Transaction == this)
            {
                connection.Transaction = null;
            }
        }

        void IEnlistmentNotification.Prepare(PreparingEnlistment preparingEnlistment)
        {
            preparingEnlistment.Prepared();
        }

        void IEnlistmentNotification.Commit(Enlistment enlistment)
        {
            Commit();
            enlistment.Done();
        }

        void IEnlistmentNotification.Rollback(Enlistment enlistment)
        {
            Rollback();
            enlistment.Done();
        }

        void IEnlistmentNotification.InDoubt(Enlistment enlistment)
        {
            enlistment.Done();
        }
    }
}

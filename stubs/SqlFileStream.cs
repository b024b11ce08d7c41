// Stand-in for SqlFileStream of the System.Data.SqlClient provider, which opens FILESTREAM data
// only on Windows (see SqlConnection.cs). Read opens the committed value's file; Write replaces
// it with a new file that stands under the transaction's name until the transaction commits.
using System.Data.SqlClient;
using System.IO;

namespace System.Data.SqlTypes
{
    public sealed class SqlFileStream : FileStream
    {
        public SqlFileStream(string path, byte[] transactionContext, FileAccess access, FileOptions options, long allocationSize)
            : base(access == FileAccess.Read ? path : path + SqlTransaction.Suffix(transactionContext), new FileStreamOptions
            {
                Mode = access == FileAccess.Read ? FileMode.Open : FileMode.Create,
                Access = access,
                Options = options,
                PreallocationSize = allocationSize
            })
        {
        }
    }
}

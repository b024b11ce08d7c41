using System;
using System.IO;
using System.Transactions;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.Data.SqlRemoteBlobs;

namespace Program
{
    public class ReadRemoteBlobStorage
    {
        /// <summary>
        /// Exits with 0 on success; any exception escapes Main and ends the process, so failures
        /// are reported only by the unhandled exception.
        /// </summary>
        static int Main(string[] args)
        {
            // Setup the connection stuff
            string serverName = @".";
            string databaseName = "ContentDB";
            string connection = string.Format(CultureInfo.InvariantCulture,
                @"Data Source={0};Initial Catalog={1};Integrated Security=SSPI", serverName, databaseName);

            // Use Distributed Transactions in order to support transactional access to the blob data
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromMinutes(10)))
            {
                // Use ADO.NET to read the blob id for the file to be accessed
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    // The connection opens inside the scope, so it enlists in the ambient
                    // transaction that the blob context later uses.
                    conn.Open();
                    byte[] blobId;
                    string sqlText = string.Format(CultureInfo.InvariantCulture,
                           @"SELECT TOP(1) BlobId FROM BlobUserTable WHERE FileName = 'c:\temp\myPicture.jpg'");

                    using (SqlCommand cmd = new SqlCommand(sqlText))
                    {
                        cmd.Connection = conn;
                        // If no row matches, ExecuteScalar returns null and the cast gives a null
                        // blobId, which then reaches OpenBlob.
                        blobId = (byte[])cmd.ExecuteScalar();
                    }

                    // Open the blob storage context
                    SqlRemoteBlobContext context = new SqlRemoteBlobContext(conn);

                    // Open file on clients local file system
                    using (System.IO.FileStream fs = new System.IO.FileStream(@"c:\temp\MyPicture1.JPG", System.IO.FileMode.CreateNew))
                    {
                        // Open up blob and stream it down
                        using (SqlRemoteBlob blob = context.OpenBlob(blobId))
                        {
                            blob.ReadToStream(fs);
                        }
                    }
                }
            }
            // Complete is never called on the scope, so the transaction rolls back when the scope
            // is disposed.
            return 0;
        }
    }
}

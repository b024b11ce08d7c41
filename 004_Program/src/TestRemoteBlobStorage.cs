using System;
using System.Data.SqlClient;
using Microsoft.Data.SqlRemoteBlobs;
using System.Globalization;
using System.IO;
using System.Transactions;


namespace Program
{
    public class TestRemoteBlobStorage
    {
        /// <summary>
        /// Runs the blob write and the lookup insert under one transaction scope, so a failure
        /// before Complete rolls back both the blob and the row.
        /// </summary>
        static byte[] WriteBlobPush(string sFile, String sConn)  
        {
            byte[] result = null;

            // The ten-minute timeout bounds the whole scope; a longer upload aborts the
            // transaction.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromMinutes(10)))
            {
                using (SqlConnection cn = new SqlConnection(sConn))
                {
                    // Opening inside the scope enlists the connection in the ambient transaction.
                    cn.Open();
                    SqlRemoteBlobContext ctx = new SqlRemoteBlobContext(cn);
                    
                    // Create a new Blob
                    SqlRemoteBlob blob = ctx.CreateNewBlob();
                    using (blob)
                    {
                        // Write the file data to our Blob object.
                        using (FileStream fs = new FileStream(sFile, FileMode.Open))
                        {
                            blob.WriteFromStream(fs);
                        }

                        // Build a T-SQL INSERT or UPDATE staement. To simplify, we are creating
                        // a Lookup-like table that maps our public friendly names to their corresponding
                        // Blob ids.
                        string sCmdText =
                            string.Format(CultureInfo.InvariantCulture,
                                    "INSERT INTO BlobUserTable(id, FileName, BlobId) Values('{0}', @fileName, @blobId)",
                                          Guid.NewGuid());
                        // The command is created without a connection, so it must be given cn
                        // before it executes.
                        using (SqlCommand cmd = new SqlCommand(sCmdText))
                        {
                            // A null file name is stored as DBNull instead of being left out.
                            cmd.Parameters.Add(new SqlParameter("@fileName", (object)sFile ?? DBNull.Value));
                            // Convert the returned byte-array into a valid SQL Server VarBinary
                            // and store it.
                            cmd.Parameters.Add(new SqlParameter("@blobId", blob.GetBlobId()));
                            cmd.Connection = cn;
                            cmd.ExecuteNonQuery();
                        }

                        result = blob.GetBlobId();
                    }

                    // Commits only if every step above finished without throwing.
                    ts.Complete();
                } 
            }

            return result;
        }

        static int Main(string[] args)
        {
            string sServer = ".";
            string sDatabase = "ContentDB";
            string sConnection = string.Format(CultureInfo.InvariantCulture,
                "Data Source={0};Initial Catalog={1};Integrated Security=SSPI",
                sServer, sDatabase);

            byte[] blobId = WriteBlobPush(@"c:\temp\myPicture.jpg", sConnection);
            return 0;
        }
    }
}

using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Configuration;
using System.IO;

namespace FileStreamInsert
{
    class Program
    {
        /// <summary>
        /// Inserts one student row and writes its résumé through SqlFileStream, all within a single
        /// transaction.
        /// </summary>
        static void Main(string[] args)
        {
            // Read the connection string for the database holding the FileStream column.
            var ConnStr = ConfigurationManager.ConnectionStrings["FileStreamDB"].ConnectionString;
            // If an exception occurs before Commit, disposing the connection rolls back the open
            // transaction, so neither the row nor the file is kept.
            using (SqlConnection Conn = new SqlConnection(ConnStr))
            {
                Conn.Open();

                // FILESTREAM data must be accessed within a transaction
                SqlTransaction Tran = Conn.BeginTransaction(IsolationLevel.ReadCommitted);

                // insert a new row and retrieve the path name from Inserted.Resume.PathName(), and the transaction context handle from GET_FILESTREAM_TRANSACTION_CONTEXT()
                var cmd = new SqlCommand("", Conn) { CommandText = "INSERT INTO dbo.student " +
                    " OUTPUT Inserted.Resume.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT() " +
                    " VALUES (newid (), 'Mary', CAST ('' as varbinary(max)))", Transaction = Tran };


                // Execute the command by using ExecuteReader()
                using (SqlDataReader Reader = cmd.ExecuteReader())
                {
                    // Retrieve the PathName() and the transaction context.
                    Reader.Read();
                    // The path from PathName() is usable only together with the transaction
                    // context from the same row and transaction.
                    var filePath = Reader.GetString(0);

                    // create a file(a columnvalue) in NTFS
                    SqlFileStream sqlFileStream = new SqlFileStream(filePath, (byte[])Reader.GetValue(1), FileAccess.Write, FileOptions.None, 0);

                    // Write resume information for Mary to the file by using sqlFileStream
                    var msg = new Byte[]{ 0x52, 0x65, 0x73, 0x75, 0x6D, 0x65 };
                    sqlFileStream.Write(msg, 0, msg.Length);   // for demonstration only the resume is "Resume"
                    // Close the stream before the transaction commits, so the written bytes are
                    // flushed while the FILESTREAM transaction context is still open.
                    sqlFileStream.Close();
                }

                // Commit the transaction.
                Tran.Commit();
            }
        }
    }

}

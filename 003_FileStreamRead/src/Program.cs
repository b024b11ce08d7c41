/*
 * Reads the FILESTREAM photo of one employees2 row through SqlFileStream and prints its bytes to
 * the console, inside the transaction that grants file access.
 */
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Configuration;
using System.IO;
using System.Data;

namespace FileStreamRead
{
    class Program
    {
        static void Main(string[] args)
        {
            string connStr = ConfigurationManager.ConnectionStrings["Northwind"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand command = new SqlCommand("", conn);

                // FILESTREAM access needs an explicit transaction, whose token the query returns.
                SqlTransaction transaction = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                command.Transaction = transaction;
                command.CommandText = "select Top(1) Photo.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT () from employees2";

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // Top(1) yields at most one row, so an empty table prints nothing.
                    while (reader.Read())
                    {
                        string path = reader.GetString(0);

                        // read the photo
                        // The path and context must come from the same row and transaction; the
                        // stream is valid only until that transaction commits.
                        SqlFileStream stream = new SqlFileStream(path,
                            (byte[])reader.GetValue(1), FileAccess.Read, FileOptions.SequentialScan, 0);

                        // ReadByte returns an int, so each byte prints as a decimal number without
                        // separators.
                        for (long position = 0; position < stream.Length; position++)
                        {
                            System.Console.Write(stream.ReadByte());
                        }

                        stream.Close();
                    }
                }

                // Committing ends the context the stream used, so it must follow Close.
                transaction.Commit();
            }
        }
    }
}

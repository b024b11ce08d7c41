/*
 * Opens a SQL Server connection, starts a transaction, reads the FILESTREAM path and transaction
 * context for the Photo column of the first row of employees2, writes one byte to that file
 * through SqlFileStream, then commits.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Data;
using System.Security.Principal;
using System.Configuration;


namespace FileStreamUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["Northwind"].ConnectionString;

            using (SqlConnection sqlConnection1 = new SqlConnection(connectionString))
            {
                sqlConnection1.Open();
                SqlCommand cmd = new SqlCommand("", sqlConnection1);
                cmd.CommandText =
                   "select Top(1) Photo.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT () from employees2";

                // The transaction has to exist before the query runs, because the FILESTREAM
                // transaction context is only available inside one.
                SqlTransaction trans = sqlConnection1.BeginTransaction(
                    IsolationLevel.ReadCommitted);
                cmd.Transaction = trans;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {                    
                    while (reader.Read())
                    {
                        string serverPath = reader.GetString(0);

                        // The server path and transaction context bind this file handle to the
                        // open transaction, so the write shares its commit or rollback.
                        SqlFileStream fs = new SqlFileStream(serverPath, (byte[])reader.GetValue(1), FileAccess.Write, FileOptions.SequentialScan, 0);
                        fs.WriteByte(0x01);
                        fs.Close();                        
                    }
                }

                // Committing makes the byte write permanent.
                trans.Commit();
            }

        }
    }
}

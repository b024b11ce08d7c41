// Stand-in for the Remote Blob Store client library Microsoft.Data.SqlRemoteBlobs, which no
// registry serves. The blob store is the folder "rbs" in the connection's database folder (see
// SqlConnection.cs in System.Data.SqlClient); each blob is a file there named by its id in hex.
using System;
using System.Data.SqlClient;
using System.IO;

namespace Microsoft.Data.SqlRemoteBlobs
{
    public sealed class SqlRemoteBlobContext
    {
        private readonly string folder;

        public SqlRemoteBlobContext(SqlConnection connection)
        {
            folder = Directory.CreateDirectory(Path.Combine(connection.Folder, "rbs")).FullName;
        }

        public SqlRemoteBlob CreateNewBlob()
        {
            return new SqlRemoteBlob(folder, Guid.NewGuid().ToByteArray());
        }

        public SqlRemoteBlob OpenBlob(byte[] blobId)
        {
            return new SqlRemoteBlob(folder, blobId);
        }
    }

    public sealed class SqlRemoteBlob : IDisposable
    {
        private readonly byte[] blobId;
        private readonly string file;

        internal SqlRemoteBlob(string folder, byte[] blobId)
        {
            this.blobId = blobId;
            file = Path.Combine(folder, Convert.ToHexString(blobId));
        }

        public byte[] GetBlobId()
        {
            return blobId;
        }

        public void WriteFromStream(Stream source)
        {
            using (FileStream target = File.Create(file))
            {
                source.CopyTo(target);
            }
        }

        public void ReadToStream(Stream target)
        {
            using (FileStream source = File.OpenRead(file))
            {
                source.CopyTo(target);
            }
        }

        public void Dispose()
        {
        }
    }
}

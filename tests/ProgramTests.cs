/*
 * Runs each built program as a separate dotnet process against its own throwaway copy of the
 * shipped database folders, then checks the process's exit code, its output, or the files it
 * leaves in that copy. The constructor builds the copy and Dispose deletes it, so every test
 * starts from the shipped state. Rows and blobs are set up and inspected directly as folders and
 * files, in the layout the SqlClient and SqlRemoteBlobs stubs use: a table folder, a numbered row
 * folder, and one file per value.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs each built program as a user does, in a temporary copy of the shipped databases.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private static readonly string Databases = Path.Combine(AppContext.BaseDirectory, "databases");
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            foreach (string file in Directory.GetFiles(Databases, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the database tree intact, e.g. databases/Northwind/x becomes
                // folder/Northwind/x.
                string target = Path.Combine(folder, Path.GetRelativePath(Databases, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string InFolder(string path)
        {
            return Path.Combine(folder, path);
        }

        // Runs the program in the folder; gives its exit code and standard output.
        private (int ExitCode, string Output) Run(string program)
        {
            // The working directory is the copy, so a program's relative paths resolve inside it
            // and not inside the shipped databases.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                // Standard error is drained so it stays out of the result; only standard output is
                // compared.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private void AddPhoto(byte[] photo)
        {
            // Row "1" is the first number the SqlCommand stub would give. A SELECT there reads the
            // Photo value from this file.
            Directory.CreateDirectory(InFolder("Northwind/employees2/1"));
            File.WriteAllBytes(InFolder("Northwind/employees2/1/Photo"), photo);
        }

        [Fact]
        public void UpdateLeavesThePhotoHoldingTheOneByte()
        {
            AddPhoto(new byte[] { 7, 8, 9 });

            Assert.Equal(0, Run("001_FileStreamUpdate").ExitCode);
            Assert.Equal(new byte[] { 0x01 }, File.ReadAllBytes(InFolder("Northwind/employees2/1/Photo")));
        }

        [Fact]
        public void InsertAddsMaryWithHerResume()
        {
            Assert.Equal(0, Run("002_FileStreamInsert").ExitCode);

            string row = Assert.Single(Directory.GetDirectories(InFolder("FileStreamDB/student")));
            // The INSERT's newid() is stored as the UTF-8 text of a new Guid, so it must parse
            // back.
            Assert.True(Guid.TryParse(File.ReadAllText(Path.Combine(row, "id")), out _));
            Assert.Equal("Mary", File.ReadAllText(Path.Combine(row, "Name")));
            Assert.Equal("Resume", File.ReadAllText(Path.Combine(row, "Resume")));
        }

        [Fact]
        public void ReadPrintsEachByteOfThePhoto()
        {
            AddPhoto(new byte[] { 65, 66, 67 });

            // Each byte is printed in decimal with no separator: 65, 66, 67.
            Assert.Equal((0, "656667"), Run("003_FileStreamRead"));
        }

        [Fact]
        public void PushStoresThePictureAsABlobAndNamesIt()
        {
            byte[] picture = AddPicture();

            Assert.Equal(0, Run("004_Program").ExitCode);

            string row = InFolder("ContentDB/BlobUserTable/1");
            // Single also proves no uncommitted row folder named "1." plus a context in hex was
            // left behind.
            Assert.Equal(row, Assert.Single(Directory.GetDirectories(InFolder("ContentDB/BlobUserTable"))));
            Assert.Equal(@"c:\temp\myPicture.jpg", File.ReadAllText(Path.Combine(row, "FileName")));
            // The blob's file in rbs is named by the BlobId bytes in hex, as SqlRemoteBlob names
            // it.
            string blob = Convert.ToHexString(File.ReadAllBytes(Path.Combine(row, "BlobId")));
            Assert.Equal(picture, File.ReadAllBytes(InFolder(Path.Combine("ContentDB/rbs", blob))));
        }

        [Fact]
        public void ReadBackCopiesTheBlobOnceAndThenLeavesTheCopyAlone()
        {
            byte[] picture = AddPicture();
            Assert.Equal(0, Run("004_Program").ExitCode);

            Assert.Equal(0, Run("005_Program").ExitCode);
            // On Windows this rooted path is returned unchanged by Path.Combine. Elsewhere the
            // backslashes are ordinary characters, so the name is one file inside the folder.
            Assert.Equal(picture, File.ReadAllBytes(InFolder(@"c:\temp\MyPicture1.JPG")));

            File.WriteAllBytes(InFolder(@"c:\temp\MyPicture1.JPG"), new byte[] { 1, 2 });
            // A second run must fail and leave the changed copy as it is.
            Assert.NotEqual(0, Run("005_Program").ExitCode);
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(InFolder(@"c:\temp\MyPicture1.JPG")));
        }

        private byte[] AddPicture()
        {
            byte[] picture = new byte[3000];
            new Random().NextBytes(picture);
            File.WriteAllBytes(InFolder(@"c:\temp\myPicture.jpg"), picture);
            return picture;
        }
    }
}

/*
 * Tests backing up a data folder to a zip and restoring it. Each test instance works in a fresh
 * folder under the temp path, which Dispose deletes with everything in it. MakeDataFolder builds a
 * data folder from a password-protected database with Patients and Users tables and an Export
 * folder of named files. ExportFiles and DatabaseTables read a folder back for the asserts. The
 * tests cover a round trip, stale export files, three kinds of zip that Restore must refuse, and
 * the backup file's name.
 */
using DataAccessLayer;
using Ionic.Zip;
using ObnoTec;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ObnoTec.Tests
{
    public class BackupHelperTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder named by a new GUID, so runs don't share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public BackupHelperTests() => Directory.CreateDirectory(root);

        public void Dispose() => Directory.Delete(root, true);

        private string MakeDataFolder(string name, params string[] exportFiles)
        {
            var folder = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(folder, "Export"));
            // Creating the Patients and Users tables gives the folder a real database to back up,
            // and DatabaseTables later looks for Users.
            using (var database = new Database(Path.Combine(folder, DatabaseHelper.DatabaseFileName), DatabaseHelper.DatabasePassword))
                database.QueryColumn<object>("CREATE TABLE Patients (Id INTEGER); CREATE TABLE Users (Id INTEGER);");
            foreach (var file in exportFiles)
                File.WriteAllText(Path.Combine(folder, "Export", file), file);
            return folder;
        }

        private static string[] ExportFiles(string folder) =>
            Directory.GetFiles(Path.Combine(folder, "Export")).Select(Path.GetFileName).OrderBy(f => f).ToArray();

        private static string[] DatabaseTables(string folder)
        {
            using (var database = new Database(Path.Combine(folder, DatabaseHelper.DatabaseFileName), DatabaseHelper.DatabasePassword))
                return database.QueryColumn<string>("SELECT name FROM sqlite_master WHERE type='table'").ToArray();
        }

        [Fact]
        public void BackupThenRestoreGivesBackDatabaseAndExport()
        {
            var data = MakeDataFolder("data", "a.csv", "b.csv");
            var zip = Path.Combine(root, "backup.zip");
            BackupHelper.Backup(zip, data);
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(target);

            BackupHelper.Restore(zip, target);

            Assert.Equal(new[] { "a.csv", "b.csv" }, ExportFiles(target));
            Assert.Contains("Users", DatabaseTables(target));
        }

        [Fact]
        public void RestoreOverFolderRemovesStaleExportFiles()
        {
            var zip = Path.Combine(root, "backup.zip");
            BackupHelper.Backup(zip, MakeDataFolder("data", "new.csv"));
            var target = MakeDataFolder("target", "stale.csv");

            BackupHelper.Restore(zip, target);

            // Restore replaces the Export folder's contents, so stale.csv, which was only in the
            // target, is gone.
            Assert.Equal(new[] { "new.csv" }, ExportFiles(target));
        }

        [Fact]
        public void RestoreRefusesForeignFilesAndBadDatabaseAndKeepsTheData()
        {
            var data = MakeDataFolder("data");
            var foreign = Path.Combine(root, "foreign.zip");
            using (var zip = new ZipFile())
            {
                // An empty archive directory puts the database at the zip's root under its own
                // name, and other.txt beside it makes the zip foreign.
                zip.AddFile(Path.Combine(data, DatabaseHelper.DatabaseFileName), "");
                zip.AddEntry("other.txt", "x");
                zip.Save(foreign);
            }
            var noDatabase = Path.Combine(root, "nodb.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("Export/a.csv", "x");
                zip.Save(noDatabase);
            }
            var badDatabase = Path.Combine(root, "baddb.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry(DatabaseHelper.DatabaseFileName, "not a database");
                zip.Save(badDatabase);
            }

            Assert.Throws<InvalidOperationException>(() => BackupHelper.Restore(foreign, data));
            Assert.Throws<InvalidOperationException>(() => BackupHelper.Restore(noDatabase, data));
            Assert.Throws<InvalidOperationException>(() => BackupHelper.Restore(badDatabase, data));
            // After all three refusals, the data folder's database is still in place with its
            // Users table.
            Assert.Contains("Users", DatabaseTables(data));
        }

        [Fact]
        public void FileNameHoldsProductAndDate()
        {
            // The test host has no entry assembly: a domain of its own runs this one as the program.
            var assembly = typeof(BackupHelperTests).Assembly;
            // ApplicationBase is the test assembly's folder, so the new domain can load that
            // assembly and its references.
            var domain = AppDomain.CreateDomain("Program", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(assembly.Location) });
            try
            {
                // ExecuteAssembly needs the test assembly to have an entry point, and after it
                // runs, that assembly is the domain's entry assembly.
                domain.ExecuteAssembly(assembly.Location);
                // DoCallBack returns nothing, so the name comes back through the domain's data
                // under the key Name.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("Name", BackupHelper.CreateFileName()));

                Assert.Equal($"ObnoTec.Tests_Database_{DateTime.Now:dd-MM-yyyy}.zip", domain.GetData("Name"));
            }
            finally
            {
                // Unloading in finally drops the domain even when the assert fails.
                AppDomain.Unload(domain);
            }
        }
    }
}

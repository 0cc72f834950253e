/*
 * Packs the database file and an optional Export folder into a zip archive, and unpacks such an
 * archive back into a data folder. Backup writes the database at the archive root and the folder
 * under "Export/", which is the layout ValidateBackupStructure accepts. Restore runs in a fixed
 * order. It checks the file size and the layout, then extracts each entry into a fresh temporary
 * folder after a path check on that entry. It then checks the extracted database's tables and only
 * after that copies into the data folder. The temporary folder is deleted afterwards whether or
 * not the restore succeeded.
 */
using System.IO;
using Ionic.Zip;
using System.Reflection;
using System;
using DataAccessLayer;
using System.Linq;

namespace ObnoTec
{
    public static class BackupHelper
    {
        /// <summary>
        /// Joins the entry assembly's product name, with spaces turned into underscores, to today's
        /// day, month and year. A product "My App" yields "My_App_Database_dd-MM-yyyy.zip" with the
        /// date filled in. A missing attribute makes the name start with "_Database_".
        /// </summary>
        public static string CreateFileName()
        {
            var productAttribute = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false).FirstOrDefault() as AssemblyProductAttribute;
            string product = productAttribute == null ? "" : productAttribute.Product;
            return string.Format("{0}_Database_{1:dd}-{1:MM}-{1:yyyy}.zip", product.Replace(" ", "_"), DateTime.Now);
        }

        public static void Backup(string fileName, string dataPath)
        {
            using (ZipFile backup = new ZipFile())
            {
                // The empty archive directory puts the database at the archive root, where
                // ValidateBackupStructure looks for it by exact name.
                backup.AddFile(Path.Combine(dataPath, DatabaseHelper.DatabaseFileName), "");
                if (Directory.Exists(Path.Combine(dataPath, "Export")))
                    backup.AddDirectory(Path.Combine(dataPath, "Export"), "Export");
                backup.Save(fileName);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for an oversized file, a wrong layout, an unsafe entry
        /// name or a database lacking the required tables.
        /// </summary>
        public static void Restore(string fileName, string dataPath)
        {
            // Security checks first
            if (!ValidateFileSize(fileName))
                throw new InvalidOperationException("Backup file is too large. Maximum allowed size is 100MB.");
                
            if (!ValidateBackupStructure(fileName))
                throw new InvalidOperationException("Invalid backup file. The file does not contain a valid ObnoTec backup structure.");

            // Create temporary extraction directory
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempPath);
            // Set only after extraction and the database check succeed. The catch filter below
            // reads it, so only failures during the final copy are handled there, and earlier
            // exceptions reach the caller unchanged.
            bool validated = false;

            try 
            {
                // Extract to temporary location first
                using (ZipFile backup = ZipFile.Read(fileName))
                {
                    foreach (var entry in backup)
                    {
                        // Validate each file path for traversal attempts
                        if (!IsSafePath(entry.FileName))
                            throw new InvalidOperationException($"Unsafe file path detected: {entry.FileName}");

                        // Entries keep their stored relative paths, so the database lands at the
                        // root of tempPath and export files under tempPath/Export, the layout
                        // CopyValidatedFiles expects.
                        entry.Extract(tempPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                // Basic database validation
                string extractedDbPath = Path.Combine(tempPath, DatabaseHelper.DatabaseFileName);
                // The structure check already demanded a root database entry, so after extraction
                // this file is expected to exist and get its table check.
                if (File.Exists(extractedDbPath) && !ValidateDatabaseFile(extractedDbPath))
                    throw new InvalidOperationException("Invalid database file. The backup contains a corrupted or incompatible database.");

                // If all validations pass, copy files to destination
                validated = true;
                CopyValidatedFiles(tempPath, dataPath);
            }
            catch when (validated)
            {
                // If copying the validated backup fails, attempt to restore original backup functionality;
                // any error before that leaves the data folder as it was
                RemoveTempFiles(dataPath); // Clean up any partially extracted files
                // The fallback extracts straight from the archive into dataPath, bypassing the
                // temporary copy. When it completes, the copy exception is not rethrown and
                // Restore returns normally.
                using (ZipFile backup = ZipFile.Read(fileName))
                {
                    foreach (var entry in backup)
                    {
                        // Every entry must resolve inside dataPath before ExtractAll runs, so one
                        // escaping name aborts the fallback before anything is extracted.
                        if (!IsWithinDirectory(dataPath, entry.FileName))
                            throw new InvalidOperationException($"Invalid file path in backup: {entry.FileName}");
                    }
                    backup.ExtractAll(dataPath, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            finally
            {
                // Clean up temp directory
                if (Directory.Exists(tempPath))
                {
                    // Deletion errors are swallowed so they cannot replace an exception already
                    // leaving the try block.
                    try { Directory.Delete(tempPath, true); }
                    catch { /* Ignore cleanup errors */ }
                }
            }
        }

        private static bool ValidateFileSize(string fileName)
        {
            try
            {
                FileInfo fi = new FileInfo(fileName);
                // 100 * 1024 * 1024 is 104,857,600 bytes. A missing or unreadable file makes
                // FileInfo.Length throw, which reports false.
                return fi.Length <= 100 * 1024 * 1024; // 100MB limit
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts an archive only if it has a root entry named like the database (ignoring case)
        /// and every file entry begins with that name or with "Export/". Directory entries are
        /// skipped, and any read failure counts as invalid.
        /// </summary>
        private static bool ValidateBackupStructure(string fileName)
        {
            try 
            {
                using (ZipFile backup = ZipFile.Read(fileName))
                {
                    // Check if it contains a database file with exact path match
                    if (!backup.Any(entry => entry.FileName.Equals(DatabaseHelper.DatabaseFileName, StringComparison.OrdinalIgnoreCase)))
                        return false;

                    // Define allowed base paths
                    var allowedPaths = new[] { DatabaseHelper.DatabaseFileName, "Export/" };

                    // Check all entries are within allowed paths
                    foreach (var entry in backup)
                    {
                        if (entry.IsDirectory) continue;
                        
                        bool isValidPath = allowedPaths.Any(path => 
                            entry.FileName.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                            entry.FileName.StartsWith(path, StringComparison.OrdinalIgnoreCase));

                        if (!isValidPath)
                            return false;
                    }

                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Rejects empty names and any name containing "..", even inside a file name such as
        /// "a..b". It also rejects rooted or slash-led names and characters listed by
        /// Path.GetInvalidPathChars.
        /// </summary>
        private static bool IsSafePath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;

            // Check for path traversal and absolute paths
            return !fileName.Contains("..") && 
                   !Path.IsPathRooted(fileName) &&
                   !fileName.StartsWith("/") && 
                   !fileName.StartsWith("\\") &&
                   fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        /// <summary>
        /// Both paths are made absolute and the base gets exactly one trailing separator. With base
        /// C:\data, an entry resolving to C:\data2\x fails the prefix test while C:\data\Export\x
        /// passes. An empty base means the current directory, and any path error returns false.
        /// </summary>
        private static bool IsWithinDirectory(string baseDirectory, string entryName)
        {
            if (string.IsNullOrEmpty(entryName)) return false;
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool ValidateDatabaseFile(string dbPath)
        {
            try
            {
                // Any exception while opening the file with DatabaseHelper's key or querying it
                // makes the check return false.
                using (var database = new Database(dbPath, DatabaseHelper.DatabasePassword))
                {
                    // Verify required tables exist
                    var tables = database.QueryColumn<string>("SELECT name FROM sqlite_master WHERE type='table'");
                    // Names are compared ignoring case against the SQLite catalogue's tables, so
                    // both must exist as tables; views do not count.
                    var requiredTables = new[] { "Patients", "Users" };
                    
                    return requiredTables.All(table => 
                        tables.Any(t => string.Equals(t, table, StringComparison.OrdinalIgnoreCase)));
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The database file is overwritten in place, while Export is replaced wholesale. An
        /// existing Export folder is deleted first, so files missing from the backup vanish. If the
        /// backup has no Export folder, the current one is left as it is.
        /// </summary>
        private static void CopyValidatedFiles(string sourcePath, string destinationPath)
        {
            // Copy database files
            string sourceDb = Path.Combine(sourcePath, DatabaseHelper.DatabaseFileName);
            string destDb = Path.Combine(destinationPath, DatabaseHelper.DatabaseFileName);
            
            if (File.Exists(sourceDb))
                File.Copy(sourceDb, destDb, true);

            // Copy export directory if it exists
            string sourceExport = Path.Combine(sourcePath, "Export");
            string destExport = Path.Combine(destinationPath, "Export");
            
            if (Directory.Exists(sourceExport))
            {
                if (Directory.Exists(destExport))
                    Directory.Delete(destExport, true);
                    
                CopyDirectory(sourceExport, destExport);
            }
        }

        /// <summary>
        /// Recursively mirrors sourceDir into destDir, overwriting same-named files. Files that
        /// exist only in destDir stay.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);
            
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }
            
            foreach (string subdir in Directory.GetDirectories(sourceDir))
            {
                string destSubdir = Path.Combine(destDir, Path.GetFileName(subdir));
                CopyDirectory(subdir, destSubdir);
            }
        }

        /// <summary>
        /// Walks the tree depth-first and deletes only files whose extension is exactly ".tmp". The
        /// comparison is case-sensitive, so ".TMP" files stay.
        /// </summary>
        private static void RemoveTempFiles(string directory)
        {
            foreach (string dir in Directory.GetDirectories(directory))
                RemoveTempFiles(dir);

            foreach (string file in Directory.GetFiles(directory))
            {
                if (Path.GetExtension(file) == ".tmp")
                    File.Delete(file);
            }
        }
    }
}

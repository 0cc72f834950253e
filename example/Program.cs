using DataAccessLayer;
using ObnoTec;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace Example
{
    /// <summary>
    /// Uses the two libraries the way the desktop program does.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var root = Path.Combine(Path.GetTempPath(), "ObnoTecExample");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var data = Path.Combine(root, "Data");
            Directory.CreateDirectory(Path.Combine(data, "Export"));
            using (var database = new Database(Path.Combine(data, DatabaseHelper.DatabaseFileName), DatabaseHelper.DatabasePassword))
                database.QueryColumn<object>("CREATE TABLE Patients (Id INTEGER, Name TEXT); CREATE TABLE Users (Id INTEGER, Name TEXT);");
            File.WriteAllText(Path.Combine(data, "Export", "session1.csv"), "time;value\n0;2\n");

            var backup = Path.Combine(root, BackupHelper.CreateFileName());
            BackupHelper.Backup(backup, data);
            Console.WriteLine($"Backup: {Path.GetFileName(backup)}");
            var restored = Path.Combine(root, "Restored");
            Directory.CreateDirectory(restored);
            BackupHelper.Restore(backup, restored);
            foreach (var file in Directory.GetFiles(restored, "*", SearchOption.AllDirectories))
                Console.WriteLine($"Restored: {file.Substring(restored.Length + 1)}");

            var samples = new List<Sample>();
            samples.AddStim(0, 2);
            samples.AddStim(1, 4);
            samples.AddStim(3, 1);
            Console.WriteLine($"Average threshold over 4 s: {samples.GetAverageThreshold(4)}");
            Console.WriteLine($"Threshold at 2 s: {samples.GetThresholdAt(2)}");
            Console.WriteLine($"Largest value: {samples.GetMaxValue()}");
        }
    }
}

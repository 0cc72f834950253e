namespace ObnoTec.Tests
{
    /// <summary>
    /// The entry point that BackupHelperTests runs this assembly through as a program.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
        }
    }
}

namespace DataAccessLayer
{
    /// <summary>
    /// The database file of the data folder and the key it is encrypted with.
    /// </summary>
    public static class DatabaseHelper
    {
        public const string DatabaseFileName = "ObnoTec.db";

        public const string DatabasePassword = "ObnoTecDatabaseKey";
    }
}

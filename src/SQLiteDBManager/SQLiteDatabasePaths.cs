using System;
using System.IO;

namespace SQLiteDBManager
{
  public static class SQLiteDatabasePaths
  {
    private const string DB_PATH = @"\Flash Disk\ZTApps.db";

    public static string GetDBPath ()
    {
      return DB_PATH;
    } // func GetDBPath

    /// <summary>
    /// Backup file inside the SD folder, named with the date and time so that backups stand side by side.
    /// </summary>
    public static string GetBackupPath (string sdPath)
    {
      return Path.Combine (sdPath, Path.GetFileNameWithoutExtension (DB_PATH) + DateTime.Now.ToString ("_yyyyMMdd_HHmmss") + Path.GetExtension (DB_PATH));
    } // func GetBackupPath
  } // class SQLiteDatabasePaths
} // namespace SQLiteDBManager

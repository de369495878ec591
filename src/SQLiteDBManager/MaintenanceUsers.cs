/*
 * Keeps the maintenance accounts in a SQLite table inside the file named by SQLiteDatabasePaths.
 * CreateTable adds the table when it is absent, and ResetAllToDefault writes every entry of
 * DefaultPasswords into it. Each method opens and disposes its own connection, so the file is all
 * they share. On a fresh database CreateTable must run first, because SQLite rejects inserts into
 * a missing table.
 */
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace SQLiteDBManager
{
  public static class MaintenanceUsers
  {
    private static readonly Dictionary<string, string> DefaultPasswords = new Dictionary<string, string>
    {
      { "ztbase", "ztbase" },
      { "ztadmin", "ztadmin" },
      { "ztsuperuser", "ztsuperuser" },
    };

    // SQLite opens the file itself, so it is handed the full path of this machine.
    private static SqliteConnection Open ()
    {
      SqliteConnection conn = new SqliteConnection ("Data Source=" + Path.GetFullPath (SQLiteDatabasePaths.GetDBPath ()));
      conn.Open ();
      return conn;
    } // func Open

    public static void CreateTable ()
    {
      using (SqliteConnection conn = Open ())
      using (SqliteCommand cmd = new SqliteCommand ("CREATE TABLE IF NOT EXISTS MaintenanceUsers (UserName TEXT PRIMARY KEY, Password TEXT NOT NULL)", conn))
        cmd.ExecuteNonQuery ();
    } // func CreateTable

    public static void ResetAllToDefault ()
    {
      using (SqliteConnection conn = Open ())
      using (SqliteCommand cmd = new SqliteCommand ("INSERT OR REPLACE INTO MaintenanceUsers (UserName, Password) VALUES (@name, @password)", conn))
      {
        // INSERT OR REPLACE keys on the primary key UserName, so an existing row gets its password
        // overwritten and a missing row is added; repeated resets leave one row per account.
        foreach (KeyValuePair<string, string> user in DefaultPasswords)
        {
          // The same command object is reused for every account, so the previous pair of
          // parameters is cleared before the next one is bound.
          cmd.Parameters.Clear ();
          cmd.Parameters.AddWithValue ("@name", user.Key);
          cmd.Parameters.AddWithValue ("@password", user.Value);
          cmd.ExecuteNonQuery ();
        }
      }
    } // func ResetAllToDefault
  } // class MaintenanceUsers
} // namespace SQLiteDBManager

/*
 * Runs ZTAppsLauncher.exe under mono with chosen switches, then checks what it did to the
 * flash-disk folder, the SQLite database, the fonts folder, the registry and the ZTApps process.
 * Run blocks until the launcher exits. Effects that appear later are polled through WaitFor, which
 * tries up to 50 times at 100 ms intervals. xUnit builds a new instance per test, so the
 * constructor kills any ZTApps and deletes the three logs before each one. Tests that start ZTApps
 * end it themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

using CommonUtilities.ExtensionMethods;

// The tests share /Flash Disk, the registry and the ZTApps process.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace ZTAppsLauncher.Tests
{
  // Run with stubs/ on PATH and MONO_IOMAP=all, after stubs/setup.sh (see README).
  public class LauncherTests
  {
    /// <summary>
    /// Host forms of the locations the launcher reaches through backslash paths; they must stay in
    /// step with ConstantValues.Cvd and SQLiteDatabasePaths.
    /// </summary>
    private const string FLASH_DISK = "/Flash Disk/";
    private const string LOGS = FLASH_DISK + "Logs/";
    private const string DB = FLASH_DISK + "ZTApps.db";
    private const string BACKUP_INFO = FLASH_DISK + "ZTBackupDB.txt";
    private const string ZTAPPS = FLASH_DISK + "ZTApps/ZTApps.exe";

    public LauncherTests ()
    {
      EndZTApps ();
      foreach (string log in new[] { "ZTApps.txt", "restart.txt", "ZTLauncher.txt" })
        File.Delete (LOGS + log);
    }

    private static StreamReader Run (string args)
    {
      // Started from the test output folder, where ZTAppsLauncher.exe must sit; the caller may
      // read the redirected output after exit.
      Process launcher = Process.Start (new ProcessStartInfo ("mono", "ZTAppsLauncher.exe " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
      launcher.WaitForExit ();
      return launcher.StandardOutput;
    }

    private static bool WaitFor (Func<bool> condition)
    {
      // Example: a condition that first holds at 1.2 s is seen after 12 sleeps; one that never
      // holds gives up after about 5 s.
      for (int i = 0; i < 50 && !condition (); i++)
        Thread.Sleep (100);
      // Checked once more so the result reflects the final state whether the loop stopped on
      // success or on the count.
      return condition ();
    }

    private static string[] Log (string name)
    {
      // A missing log reads as empty, so callers can poll before the file exists.
      return File.Exists (LOGS + name) ? File.ReadAllLines (LOGS + name) : new string[0];
    }

    // The stand-ins write their log after the launcher has returned, so wait for it.
    private static string[] WaitForLog (string name)
    {
      // Fails the test if the log is still empty after about 5 s.
      Assert.True (WaitFor (() => Log (name).Length > 0));
      return Log (name);
    }

    private static bool ZTAppsRunning ()
    {
      return Process.GetProcessesByName ("ZTApps").Length > 0;
    }

    // An orphan is reaped late and shows by name until then, so wait until it is gone.
    private static void EndZTApps ()
    {
      foreach (Process proc in Process.GetProcessesByName ("ZTApps"))
        proc.Kill ();
      // Fails the test if a ZTApps still shows after about 5 s.
      Assert.True (WaitFor (() => !ZTAppsRunning ()));
    }

    private static Process StartOwnZTApps ()
    {
      // Started directly rather than through the launcher, so the test holds the Process and can
      // end it itself.
      Process own = Process.Start (new ProcessStartInfo (ZTAPPS) { UseShellExecute = false });
      // Exactly one log line shows it started once.
      Assert.Single (WaitForLog ("ZTApps.txt"));
      return own;
    }

    private static string Password (string user)
    {
      // ExecuteScalar yields null when no row matches, and the cast passes that null through.
      using (SqliteConnection conn = new SqliteConnection ("Data Source=" + DB))
      using (SqliteCommand cmd = new SqliteCommand ("SELECT Password FROM MaintenanceUsers WHERE UserName = @name", conn))
      {
        conn.Open ();
        cmd.Parameters.AddWithValue ("@name", user);
        return (string)cmd.ExecuteScalar ();
      }
    }

    [Fact]
    public void NoArgumentsPrintsUsage ()
    {
      string usage = Run ("").ReadToEnd ();
      Assert.Contains ("[-applaunch | -apprestart | -systemrestart | -poweroff]", usage);
      // Matched by fragments including the tab characters, so respacing the usage text breaks this
      // test.
      Assert.Contains ("-resetpasswords\t\tReset maintenance user passwords to default.", usage);
    }

    [Fact]
    public void BackupDbCopiesDatabaseIntoTheNamedFolder ()
    {
      string sd = Directory.CreateDirectory ("/tmp/ZTAppsLauncherTests/sd-" + Guid.NewGuid ()).FullName;
      File.WriteAllText (DB, "database");
      // Padding and a second line check that only the first line is used, trimmed.
      File.WriteAllText (BACKUP_INFO, " " + sd + " \nignored\n");
      Run ("-backupdb");
      // Exactly one file must match the GetBackupPath naming, holding the database contents.
      Assert.Equal ("database", File.ReadAllText (Assert.Single (Directory.GetFiles (sd, "ZTApps_*.db"))));
      Assert.False (File.Exists (BACKUP_INFO));
    }

    [Fact]
    public void BackupDbKeepsRequestUntilDatabaseExistsAndCopiesNothingForBlankFolder ()
    {
      string sd = Directory.CreateDirectory ("/tmp/ZTAppsLauncherTests/sd-" + Guid.NewGuid ()).FullName;
      File.Delete (DB);
      File.WriteAllText (BACKUP_INFO, sd);
      Run ("-backupdb");
      // With no database, the request file stays so a later run can retry.
      Assert.True (File.Exists (BACKUP_INFO));

      File.WriteAllText (DB, "database");
      // A blank first line consumes the request without copying anything.
      File.WriteAllText (BACKUP_INFO, "  \n" + sd);
      Run ("-backupdb");
      Assert.False (File.Exists (BACKUP_INFO));
      Assert.Empty (Directory.GetFiles (sd));
    }

    [Fact]
    public void DeleteLicensesRemovesReadOnlyLicenceFile ()
    {
      File.WriteAllText (FLASH_DISK + "ZTLicenses.txt", "licence");
      // The launcher has to remove the file despite its read-only attribute.
      File.SetAttributes (FLASH_DISK + "ZTLicenses.txt", FileAttributes.ReadOnly);
      Run ("-deletelicenses");
      Assert.False (File.Exists (FLASH_DISK + "ZTLicenses.txt"));
    }

    [Fact]
    public void ResetPasswordsCreatesTableAndRestoresDefaults ()
    {
      // Starting without a database checks that the table is created as well as filled.
      File.Delete (DB);
      Run ("-resetpasswords");
      Assert.Equal (new[] { "ztbase", "ztadmin", "ztsuperuser" }, new[] { "ztbase", "ztadmin", "ztsuperuser" }.Select (Password));

      using (SqliteConnection conn = new SqliteConnection ("Data Source=" + DB))
      using (SqliteCommand cmd = new SqliteCommand ("UPDATE MaintenanceUsers SET Password = 'changed' WHERE UserName = 'ztadmin'", conn))
      {
        conn.Open ();
        cmd.ExecuteNonQuery ();
      }
      Run ("-resetpasswords");
      // A changed password is put back by the next reset.
      Assert.Equal ("ztadmin", Password ("ztadmin"));
    }

    [Fact]
    public void FontsRegistersOnlyTtfFiles ()
    {
      string fonts = FLASH_DISK + "ZTApps/Resources/Fonts/";
      string registered = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".fonts/");
      // Removing an earlier copy stops a previous run's result from hiding a failure.
      File.Delete (registered + "LauncherTest.ttf");
      File.WriteAllText (fonts + "LauncherTest.ttf", "font");
      File.WriteAllText (fonts + "LauncherTest.txt", "text");
      Run ("-fonts");
      Assert.True (File.Exists (registered + "LauncherTest.ttf"));
      Assert.False (File.Exists (registered + "LauncherTest.txt"));
    }

    [Fact]
    public void AppLaunchStartsZTAppsWithNoArguments ()
    {
      Run ("-applaunch");
      // The log line records the command line ZTApps received: its name alone for -applaunch.
      Assert.Equal (new[] { "ZTApps" }, WaitForLog ("ZTApps.txt"));
      EndZTApps ();
    }

    [Fact]
    public void AppRestartStartsZTAppsWithRestartFlag ()
    {
      Run ("-apprestart");
      Assert.Equal (new[] { "ZTApps -r" }, WaitForLog ("ZTApps.txt"));
      EndZTApps ();
    }

    [Fact]
    public void LaunchWhileZTAppsRunsLogsInsteadOfStartingAnother ()
    {
      using (Process own = StartOwnZTApps ())
      {
        Run ("-applaunch");
        // The refusal is logged instead, and the test's own process stays the only ZTApps.
        Assert.EndsWith (" - Another instance of ZTApps.exe is already running", Assert.Single (Log ("ZTLauncher.txt")));
        Assert.Single (Process.GetProcessesByName ("ZTApps"));
        own.Kill ();
        own.WaitForExit ();
      }
    }

    [Fact]
    public void KillEndsRunningZTApps ()
    {
      using (Process own = StartOwnZTApps ())
      {
        // Only checks that ZTApps exits within 5 s; the numeric argument is passed as the launcher
        // expects.
        Run ("-kill 100");
        Assert.True (own.WaitForExit (5000));
      }
    }

    [Fact]
    public void PowerOffWinsOverSystemRestartAndLaunch ()
    {
      Run ("-applaunch -systemrestart -poweroff");
      // With all three switches, only the power-off call with -s -v is made, and ZTApps is not
      // started.
      Assert.Equal (new[] { "restart -s -v" }, WaitForLog ("restart.txt"));
      Assert.False (ZTAppsRunning ());
    }

    [Fact]
    public void SystemRestartCallsRestartWithNoArgumentsAndNoLaunch ()
    {
      Run ("-applaunch -systemrestart");
      // The trailing space means restart received an empty argument list.
      Assert.Equal (new[] { "restart " }, WaitForLog ("restart.txt"));
      Assert.False (ZTAppsRunning ());
    }

    [Fact]
    public void CheckConfigWritesSettingsUntilMonoRefusesWebKey ()
    {
      // DragStyle and RasEntry are set first so the checks below show that CheckConfig overwrote
      // or removed them.
      RegistryKey sip = Registry.CurrentUser.OpenSubKey ("ControlPanel\\Sip", true);
      sip.SetValue ("DragStyle", 5);
      Registry.LocalMachine.OpenSubKey ("Comm\\Autoras", true).SetValue ("RasEntry", "entry");
      // CheckConfig is private and static, so it is reached by reflection; an exception inside it
      // arrives wrapped in TargetInvocationException.
      MethodInfo checkConfig = typeof (CommonUtilities.Paths).Assembly.GetType ("ZTAppsLauncher.Program").GetMethod ("CheckConfig", BindingFlags.NonPublic | BindingFlags.Static);
      // Mono's registry refuses the subkey "/" (the host's limit), so the job ends there.
      Assert.Throws<TargetInvocationException> (() => checkConfig.Invoke (null, null));

      // Settings written before the refused key still stand, which these checks confirm.
      Assert.Equal (1, sip.GetValue ("TurnOffAutoDeploy"));
      Assert.Equal (0, sip.GetValue ("DragStyle"));
      Assert.Null (Registry.LocalMachine.OpenSubKey ("Comm\\Autoras").GetValue ("RasEntry"));
      RegistryKey ident = Registry.LocalMachine.OpenSubKey ("Ident");
      string id = File.ReadAllText ("/etc/machine-id").Trim ().ToUpperInvariant ();
      // Name comes from the machine id: an id ending in A1B2C3D4 gives ZTA1B2C3D4.
      Assert.Equal ("ZT" + id.Substring (id.Length - 8), ident.GetValue ("Name"));
      Assert.Equal ("Valnotia Totem " + id, ident.GetValue ("Desc"));
      // TLS 1.1 and 1.2 must both end up enabled for clients.
      foreach (string tls in new[] { "TLS 1.1", "TLS 1.2" })
        Assert.Equal (0, Registry.LocalMachine.OpenSubKey ("Comm\\SecurityProviders\\SCHANNEL\\Protocols\\" + tls + "\\Client").GetValue ("DisabledByDefault"));
    }

    [Fact]
    public void CreateOrReplaceValueReportsOnlyRealChanges ()
    {
      // Starts from an absent key, so the first write is a real change.
      Registry.CurrentUser.DeleteSubKeyTree ("ZTAppsLauncherTests", false);
      RegistryKey key = Registry.CurrentUser.CreateSubKey ("ZTAppsLauncherTests");
      Assert.True (key.CreateOrReplaceValue ("Value", 1, RegistryValueKind.DWord));
      Assert.False (key.CreateOrReplaceValue ("Value", 1, RegistryValueKind.DWord));
      // The integer 1 and the string "1" are not Equal, so this counts as a change and the kind
      // becomes String.
      Assert.True (key.CreateOrReplaceValue ("Value", "1", RegistryValueKind.String));
      Assert.Equal (RegistryValueKind.String, key.GetValueKind ("Value"));
      // Same kind but different text also counts as a change.
      Assert.True (key.CreateOrReplaceValue ("Value", "2", RegistryValueKind.String));
      Assert.Equal ("2", key.GetValue ("Value"));
    }
  }
}

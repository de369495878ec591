/*
 * Command-line launcher for a terminal application, whose flags trigger maintenance steps in a
 * fixed order that ignores the order the flags were given in. Main checks each flag in turn and
 * calls the matching helper. CheckConfig can stop the run, and power-off or system restart end it
 * before any application launch. The launcher and restart paths skip starting a second instance
 * and log that to a text file instead. Any exception is appended to the same log, and the user is
 * offered a terminal restart.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

using CommonUtilities;
using CommonUtilities.BSP;
using CommonUtilities.ExtensionMethods;

using ZTUtilities;

using SQLiteDBManager;

using CommonUtilities.OS;

namespace ZTAppsLauncher
{
  class Program
  {
    private const string HELP             = "-?";
    private const string LOAD_FONTS       = "-fonts";
    private const string DELETE_LICENSES  = "-deletelicenses";
    private const string BACKUP_DB        = "-backupdb";
    private const string CHECK_CONFIG     = "-checkconfig";
    private const string RESTART_SYSTEM   = "-systemrestart";
    private const string POWER_OFF        = "-poweroff";
    private const string RESET_PASSWORDS  = "-resetpasswords";
    private const string KILL             = "-kill";
    private const string LAUNCH_ZTAPPS    = "-applaunch";
    private const string RESTART_APPLICATION = "-apprestart";

    /// <summary>
    /// Only the file name of the full executable path is kept, because the process lookups in
    /// ProcessManager are done by this name.
    /// </summary>
    private static readonly string ztAppsProcName = Path.GetFileName (ConstantValues.Cvd.ZTAPPS_FULL_PATHNAME);

    /// <summary>
    /// With no arguments only the help text is printed, since no other flag can match. The log
    /// folder and file name are local, so every log write in this method appends to the same file.
    /// </summary>
    static void Main (string[] args)
    {
      string LOG_PATH           = @"\Flash Disk\Logs";
      string LAUNCHLOG_FILENAME = "ZTLauncher.txt";
      try
      {
        // Printing help does not return, so "-? -applaunch" still prints the help and then
        // launches the application.
        if (args.Contains (HELP) || args.Length == 0)
          PrintHelp ();
        if  (args.Contains (BACKUP_DB))
          BackupDatabase ();
        if  (args.Contains (LOAD_FONTS))
          FontsManager.AddResourcesStoredFonts (ConstantValues.Cvd.DIR_DEV_FONTS);
        if  (args.Contains (DELETE_LICENSES))
          DeleteLicenses ();
        // A false result means the user declined a second restart. Every later flag, including any
        // launch, is then skipped.
        if (args.Contains (CHECK_CONFIG))
        {
          if (!CheckConfig ())
            return;
        }
        if  (args.Contains (RESET_PASSWORDS))
          ResetPasswords ();
        // The optional wait time is the argument right after "-kill", unless that argument starts
        // with "-". For example, "-kill 3000 -applaunch" waits 3000 ms, while "-kill -applaunch"
        // keeps the default of 10000 ms.
        if  (args.Contains (KILL))
        {
          int waitingMilliSeconds = 10000;
          int idxWaiting = args.ToList().IndexOf(KILL) + 1;
          if (idxWaiting < args.Length && !args[idxWaiting].StartsWith("-"))
            waitingMilliSeconds = int.Parse(args[idxWaiting]);
          KillOldInstance(waitingMilliSeconds);
        }
        // Power off is checked before system restart and returns at once, so it wins when both
        // flags are given. Neither flag ever reaches the application launch below.
        if (args.Contains (POWER_OFF))
        {
          Process.Start("restart", "-s -v");
          return;
        }        
        if (args.Contains (RESTART_SYSTEM))
        {
          Process.Start("restart", string.Empty);
          return;
        }
        // The application is started with "-r" only when no process with the same name is running.
        // Otherwise a timestamped line is appended to the launch log and Main returns, which also
        // skips "-applaunch".
        if (args.Contains(RESTART_APPLICATION))
        {
          if (ProcessManager.IsProcessRunning (ztAppsProcName))
          {
            using (StreamWriter sw = new StreamWriter(Path.Combine(LOG_PATH, LAUNCHLOG_FILENAME), true))
            {
              sw.WriteLine(DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss") + " - Another instance of " + ztAppsProcName + " is already running");
            }
            return;
          }
          Process.Start(ConstantValues.Cvd.ZTAPPS_FULL_PATHNAME, "-r");
        }
        // Same single-instance check as the restart path, but the application is started with no
        // arguments.
        if (args.Contains (LAUNCH_ZTAPPS))
        {
          if (ProcessManager.IsProcessRunning (ztAppsProcName))
          {           
            using (StreamWriter sw = new StreamWriter(Path.Combine (LOG_PATH, LAUNCHLOG_FILENAME), true))
            {
              sw.WriteLine (DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss") + " - Another instance of " + ztAppsProcName + " is already running");
            }
            return;
          }
          Process.Start (ConstantValues.Cvd.ZTAPPS_FULL_PATHNAME, string.Empty);
        }
      }
      catch (Exception ex)
      {
        // The full exception text, stack trace included, is appended after a timestamped "Error"
        // line. Only then is the user asked whether to restart the terminal; choosing Cancel just
        // lets the launcher exit.
        using (StreamWriter sw = new StreamWriter(Path.Combine(LOG_PATH, LAUNCHLOG_FILENAME), true))
        {
          sw.WriteLine(DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss") + " - Error\n" + ex.ToString());
        }

        if (MessageBox.Show("Error launching " + args[0] + "\nPress OK for restarting terminal", "Error",
              MessageBoxButtons.OKCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.OK)
          Process.Start("restart", string.Empty);
      }
    } // func Main

    private static void PrintHelp ()
    {
      // Builds the usage line from the flag constants, so the synopsis follows any change to their
      // values. The per-flag descriptions below are literal text and do not.
      string UsageOptions = string.Format ("ZTAppsLauncher.exe \t[{0}] [{1}] [{2}] [{3}]\n\t\t\t[{4}] [{5}] [{6} [xxx]]\n\t\t\t[{7} | {8} | {9} | {10}]\n",
        HELP, LOAD_FONTS, DELETE_LICENSES, RESET_PASSWORDS, BACKUP_DB, CHECK_CONFIG, KILL,
        LAUNCH_ZTAPPS, RESTART_APPLICATION, RESTART_SYSTEM, POWER_OFF);
      Console.WriteLine (UsageOptions);
      Console.WriteLine ("-?\t\t\tShow this helper.");
      Console.WriteLine ("-fonts\t\t\tRegister fonts *.ttf from ZTApps resources path.");
      Console.WriteLine ("-deletelicenses\t\tDelete ZTLicenses.");
      Console.WriteLine ("-resetpasswords\t\tReset maintenance user passwords to default.");
      Console.WriteLine ("-backupdb\t\tBackup database if requested.");      
      Console.WriteLine ("-kill xxx\t\tWait for xxx milliseconds and kill previous instances.");
      Console.WriteLine ("-applaunch\t\tLaunch ZTApps.");
      Console.WriteLine ("-apprestart\t\tLaunch ZTApps as restart.");
      Console.WriteLine ("-systemrestart\t\tRestart system.");
      Console.WriteLine ("-poweroff\t\tPower off terminal.");
    } // func PrintHelp

    /// <summary>
    /// Writes the expected registry settings and removes foreign startup shortcuts, requesting a
    /// reboot when anything reports a change. The "sem" marker file in the executable folder
    /// records that this method has just requested a reboot. It is deleted on every call, so it
    /// survives only until the next run. Returns false only when a repeat reboot is declined.
    /// </summary>
    private static bool CheckConfig()
    {
      bool needRestart = false;
      FileInfo restartInfoFile = new FileInfo (Path.Combine (Paths.GetExePath (), "sem"));
      bool alreadyRestarted = restartInfoFile.Exists;

      if (restartInfoFile.Exists)
        restartInfoFile.Delete ();

      RegistryKey sipKey = Registry.CurrentUser.OpenSubKey("ControlPanel\\Sip", true);
      // Each CreateOrReplaceValue result is OR-ed into needRestart, so any single call that
      // reports true requests a reboot. Later false results cannot clear it.
      needRestart |= sipKey.CreateOrReplaceValue ("TurnOffAutoDeploy", 1, RegistryValueKind.DWord);
      needRestart |= sipKey.CreateOrReplaceValue("DragStyle", 0, RegistryValueKind.DWord);

      RegistryKey autoRasKey = Registry.LocalMachine.OpenSubKey("Comm\\Autoras", true);
      // Deleting the value is not counted as a change, and passing false means no error is raised
      // when the value is absent.
      autoRasKey.DeleteValue("RasEntry", false);

      RegistryKey idKey = Registry.LocalMachine.OpenSubKey ("Ident", true);

      needRestart |= idKey.CreateOrReplaceValue("Name", BspId.GetDefaultTerminalName (), RegistryValueKind.String);
      needRestart |= idKey.CreateOrReplaceValue("Desc", "Valnotia Totem " + BspId.GetUniqueId (), RegistryValueKind.String);

      RegistryKey sChannelProtocols = Registry.LocalMachine.OpenSubKey (@"Comm\SecurityProviders\SCHANNEL", true);
      // CreateSubKey opens the key if it exists and creates it otherwise, so the Protocols\TLS
      // 1.x\Client path is built on first use.
      needRestart |= sChannelProtocols.CreateSubKey ("Protocols").CreateSubKey("TLS 1.1").CreateSubKey("Client").CreateOrReplaceValue ("DisabledByDefault", 0, RegistryValueKind.DWord);
      needRestart |= sChannelProtocols.CreateSubKey ("Protocols").CreateSubKey("TLS 1.2").CreateSubKey("Client").CreateOrReplaceValue ("DisabledByDefault", 0, RegistryValueKind.DWord);


      RegistryKey web = Registry.LocalMachine.OpenSubKey("Comm\\HTTPD\\VROOTS", true);

      RegistryKey webDefaultSite = web.CreateSubKey("/");
      needRestart |= webDefaultSite.CreateOrReplaceValue("UserList", "-*;ztbase;ztadmin;ztsuperuser", RegistryValueKind.String);
      needRestart |= webDefaultSite.CreateOrReplaceValue("Basic", 0, RegistryValueKind.DWord);
      needRestart |= webDefaultSite.CreateOrReplaceValue("NTLM", 1, RegistryValueKind.DWord);
      needRestart |= webDefaultSite.CreateOrReplaceValue("Default", Path.Combine(Paths.GetExePath(), "ZTWebConfig.dll"), RegistryValueKind.String);
      needRestart |= webDefaultSite.CreateOrReplaceValue("a", 1, RegistryValueKind.DWord);

      RegistryKey webStatic = web.CreateSubKey("/ZTWebResources");
      needRestart |= webStatic.CreateOrReplaceValue("Default", Path.Combine (ConstantValues.Cvd.DIR_DEV_RESOURCES, "www"), RegistryValueKind.String);
      needRestart |= webStatic.CreateOrReplaceValue("a", 0, RegistryValueKind.DWord);
      needRestart |= webStatic.CreateOrReplaceValue("p", 1, RegistryValueKind.DWord);
      needRestart |= webStatic.CreateOrReplaceValue("DirBrowse", 1, RegistryValueKind.DWord);

      RegistryKey webSocket = web.CreateSubKey("/ZTRR");
      needRestart |= webSocket.CreateOrReplaceValue("Default", Path.Combine(Paths.GetExePath(), "XoneRemoteReaders.dll"), RegistryValueKind.String);
      needRestart |= webSocket.CreateOrReplaceValue("a", 0, RegistryValueKind.DWord);

      RegistryKey webService = web.CreateSubKey("/X1");
      needRestart |= webService.CreateOrReplaceValue("UserList", "-*;ztbase;ztadmin;ztsuperuser", RegistryValueKind.String);
      needRestart |= webService.CreateOrReplaceValue("Basic", 0, RegistryValueKind.DWord);
      needRestart |= webService.CreateOrReplaceValue("NTLM", 1, RegistryValueKind.DWord);
      needRestart |= webService.CreateOrReplaceValue("Default", ConstantValues.Cvd.LITE_CONFIG_ISAPI, RegistryValueKind.String);
      needRestart |= webService.CreateOrReplaceValue("a", 1, RegistryValueKind.DWord);

      RegistryKey ftpSite = Registry.LocalMachine.OpenSubKey("Comm\\FTPD", true);
      needRestart |= ftpSite.CreateOrReplaceValue("UserList", "-*;admin", RegistryValueKind.String);

      RegistryKey telnetSite = Registry.LocalMachine.OpenSubKey("Comm\\TELNETD", true);
      needRestart |= telnetSite.CreateOrReplaceValue("UserList", "-*;admin", RegistryValueKind.String);

      RegistryKey parameters = Registry.LocalMachine.OpenSubKey ("Parameters", true);

      RegistryKey readerKey = parameters.CreateSubKey ("XoneRemoteReaders");
      needRestart |= readerKey.CreateOrReplaceValue("MsgQueueSize", 10, RegistryValueKind.DWord);
      needRestart |= readerKey.CreateOrReplaceValue("MessageLength", 1024, RegistryValueKind.DWord);
      needRestart |= readerKey.CreateOrReplaceValue("ReadTimeout", 5000, RegistryValueKind.DWord);
      needRestart |= readerKey.CreateOrReplaceValue("WriteTimeout", 1000, RegistryValueKind.DWord);
      needRestart |= readerKey.CreateOrReplaceValue("HttpBuffer", 1024, RegistryValueKind.DWord);

      RegistryKey wsMessages = readerKey.CreateSubKey ("Messages");
      needRestart |= wsMessages.CreateOrReplaceValue("err0", "No answer", RegistryValueKind.String);
      needRestart |= wsMessages.CreateOrReplaceValue("err1", "Wrong format answer", RegistryValueKind.String);
      needRestart |= wsMessages.CreateOrReplaceValue("warn0", "Reader not allowed", RegistryValueKind.String);

      // Every startup shortcut whose path does not contain "ZTApps" (ignoring case) is deleted,
      // and each deletion forces a reboot.
      string[] shortcuts = Directory.GetFiles("\\Flash Disk\\Startup", "*.lnk");
      foreach (string shortcut in shortcuts)
      {
        if (!shortcut.Contains ("ZTApps", StringComparison.OrdinalIgnoreCase))
        {
          File.Delete(shortcut);
          needRestart = true;
        }            
      }

      if (needRestart)
      {
        // If the marker existed at entry, the previous run already rebooted for a change and
        // another change was still reported. The user then chooses whether to reboot again.
        if (alreadyRestarted)
        {
          if (MessageBox.Show ("A system restart seems to be already performed.\nDo you want to restart again?", "Restart Terminal",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
          {
            // On No, the shell is started so the terminal stays usable without the application,
            // and false tells Main to stop.
            Process.Start ("explorer", string.Empty);
            return false;
          }         
        }
        // The marker is created before the reboot is requested, so the next run knows a reboot
        // already happened. True is still returned afterwards, so Main goes on with the remaining
        // flags.
        restartInfoFile.Create ().Close ();
        Process.Start("restart", string.Empty);
      }
      return true;
    } // func CheckConfig

    private static void DeleteLicenses ()
    {
      FileInfo fi = new FileInfo ("\\Flash Disk\\ZTLicenses.txt");
      if (!fi.Exists)
        return;
      // Assigning the attribute set replaces every earlier attribute, read-only included, before
      // the file is deleted.
      fi.Attributes = FileAttributes.Hidden | FileAttributes.System;
      fi.Delete ();
    } // func DeleteLicenses

    /// <summary>
    /// Backup database into a (different) sd using the backup info file.
    /// </summary>
    private static void BackupDatabase ()
    {
      // The backup happens only when this info file exists. Its first line, trimmed, names the
      // target card path.
      FileInfo fi = new FileInfo (ConstantValues.Cvd.DATABASE_BACKUP_INFO_FILE_NAME);
      if (!fi.Exists)
        return;

      string sdPath = string.Empty;

      string dbPathOrigin = SQLiteDatabasePaths.GetDBPath ();
      // When the database file is missing, the info file is left in place, so the request is tried
      // again on a later run.
      if (File.Exists (dbPathOrigin))
      {
        using (StreamReader sr = new StreamReader (fi.FullName))
        {
          string line = sr.ReadLine ();
          sdPath = line == null ? string.Empty : line.Trim ();
        }

        // An empty or missing first line skips the copy, but the info file is still deleted.
        // File.Copy without overwrite throws if the backup already exists; that exception reaches
        // Main's handler before the info file is deleted.
        if (sdPath != string.Empty)
          File.Copy (dbPathOrigin, SQLiteDatabasePaths.GetBackupPath (sdPath));
        fi.Delete ();
      }
    } // func BackupDatabase

    /// <summary>
    /// Reset all maintenance user passwords to default.
    /// </summary>
    private static void ResetPasswords()
    {
      // Creating the table first makes the reset work on a database that lacks it. Any exception
      // is swallowed so the later flags still run.
      try
      {
        MaintenanceUsers.CreateTable ();
        MaintenanceUsers.ResetAllToDefault ();
      }
      catch { }
    } // func ResetPasswords

    /// <summary>
    /// Returns at once when no instance is running.
    /// </summary>
    private static void KillOldInstance (int waitingMilliSeconds)
    {
      if (!ProcessManager.IsProcessRunning (ztAppsProcName))
        return;

      int prevPID = ProcessManager.GetIdProcessByName (ztAppsProcName);
      Process prevInstance = Process.GetProcessById (prevPID);
      // The previous instance gets up to waitingMilliSeconds to exit on its own, for example 10000
      // ms by default. If it is still running after that, every process with that name is killed.
      if (!prevInstance.WaitForExit (waitingMilliSeconds))
        ProcessManager.KillProcessByName (ztAppsProcName);
    } // func KillOldInstance
  } // class Program
} // namespace ZTAppsLauncher

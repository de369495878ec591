using System.Diagnostics;
using System.IO;

namespace CommonUtilities.OS
{
  public static class ProcessManager
  {
    // The terminal names a process with its ".exe"; System.Diagnostics.Process names it without.
    private static Process[] GetProcessesByName (string procName)
    {
      return Process.GetProcessesByName (Path.GetFileNameWithoutExtension (procName));
    } // func GetProcessesByName

    public static bool IsProcessRunning (string procName)
    {
      return GetProcessesByName (procName).Length > 0;
    } // func IsProcessRunning

    public static int GetIdProcessByName (string procName)
    {
      return GetProcessesByName (procName)[0].Id;
    } // func GetIdProcessByName

    public static void KillProcessByName (string procName)
    {
      foreach (Process proc in GetProcessesByName (procName))
        proc.Kill ();
    } // func KillProcessByName
  } // class ProcessManager
} // namespace CommonUtilities.OS

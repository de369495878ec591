// Stand-in for the terminal's board support package: this machine's /etc/machine-id stands for
// the device id.
using System.IO;

namespace CommonUtilities.BSP
{
  public static class BspId
  {
    public static string GetUniqueId ()
    {
      return File.ReadAllText ("/etc/machine-id").Trim ().ToUpperInvariant ();
    } // func GetUniqueId

    public static string GetDefaultTerminalName ()
    {
      string id = GetUniqueId ();
      return "ZT" + id.Substring (id.Length - 8);
    } // func GetDefaultTerminalName
  } // class BspId
} // namespace CommonUtilities.BSP

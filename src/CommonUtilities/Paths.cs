using System.IO;
using System.Reflection;

namespace CommonUtilities
{
  public static class Paths
  {
    public static string GetExePath ()
    {
      return Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
    } // func GetExePath
  } // class Paths
} // namespace CommonUtilities

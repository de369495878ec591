// Stand-in for the terminal's font registration (AddFontResource): installs the font for this
// machine's fontconfig, in ~/.fonts, so that fc-list shows it.
using System;
using System.IO;

namespace CommonUtilities
{
  static class NativeMethods
  {
    public static void AddFontResource (string fontPath)
    {
      string fontsDir = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".fonts");
      Directory.CreateDirectory (fontsDir);
      File.Copy (fontPath, Path.Combine (fontsDir, Path.GetFileName (fontPath)), true);
    } // func AddFontResource
  } // class NativeMethods
} // namespace CommonUtilities

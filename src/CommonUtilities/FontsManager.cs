using System.IO;

namespace CommonUtilities
{
  public static class FontsManager
  {
    /// <summary>
    /// Registers every *.ttf font of the folder with the system.
    /// </summary>
    public static void AddResourcesStoredFonts (string fontsFolder)
    {
      foreach (string font in Directory.GetFiles (fontsFolder, "*.ttf"))
        NativeMethods.AddFontResource (font);
    } // func AddResourcesStoredFonts
  } // class FontsManager
} // namespace CommonUtilities

using System;
using Microsoft.Win32;

namespace CommonUtilities.ExtensionMethods
{
  public static class Extensions
  {
    /// <summary>
    /// Writes the value unless the key already holds it; returns whether anything changed.
    /// </summary>
    public static bool CreateOrReplaceValue (this RegistryKey key, string name, object value, RegistryValueKind kind)
    {
      if (Equals (key.GetValue (name), value) && key.GetValueKind (name) == kind)
        return false;
      key.SetValue (name, value, kind);
      return true;
    } // func CreateOrReplaceValue

    public static bool Contains (this string source, string value, StringComparison comparisonType)
    {
      return source.IndexOf (value, comparisonType) >= 0;
    } // func Contains
  } // class Extensions
} // namespace CommonUtilities.ExtensionMethods

/*
 * Fixed flash-disk paths for the application executable, its resources and fonts, a configuration
 * library and the file read for database backups.
 */
namespace ZTUtilities
{
  public static class ConstantValues
  {
    public static class Cvd
    {
      public const string ZTAPPS_FULL_PATHNAME           = @"\Flash Disk\ZTApps\ZTApps.exe";
      public const string DIR_DEV_RESOURCES              = @"\Flash Disk\ZTApps\Resources";
      /// <summary>
      /// Built from DIR_DEV_RESOURCES at compile time, so moving resources moves the fonts folder
      /// too.
      /// </summary>
      public const string DIR_DEV_FONTS                  = DIR_DEV_RESOURCES + @"\Fonts";
      public const string LITE_CONFIG_ISAPI              = @"\Flash Disk\ZTLiteConfig.dll";
      public const string DATABASE_BACKUP_INFO_FILE_NAME = @"\Flash Disk\ZTBackupDB.txt";
    } // class Cvd
  } // class ConstantValues
} // namespace ZTUtilities

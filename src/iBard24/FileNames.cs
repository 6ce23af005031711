/*
 * Collects file names as string constants. Being const, each value is inlined wherever it is used,
 * and none carries a directory part.
 */
namespace iBard24
{
    internal static class FileNames
    {
        public const string IB24VirtualDriveDll = "IB24VirtualDrive.dll";
        public const string IB24ContextMenuDll = "IB24ContextMenu.dll";
        public const string ProfilesFileName = "profiles.dat";
        public const string TrustedApplicationsFileName = "trustedApps.xml";
        public const string CrashRecoveryDatabaseFileName = "CrashRecoveryDatabase.db";
        public const string SynchronizationDatabaseFileName = "synch.dat";
        public const string TransferHistoryFileName = "history.dat";
        
        /// <summary>
        /// Profile-level file names, kept apart from the data files above.
        /// </summary>
        public const string ProfileConfigurationFileName = "profile.config";
        public const string EncryptingKeyPathFileName = "ePath.dat";
        
        public const string SqlServerBackupFileName = "sqlServerBackup.dat";

        /// <summary>
        /// Executable names, kept apart from the library names at the top.
        /// </summary>
        public const string VirtualDriveLauncherExe = "VirtualDriveLauncher.exe";
        public const string SqlServerRestoreToolExe = "restoreMsSqlApp.exe";

        public const string UserGuide = "instrukcja.pdf";
    }
}

// Stand-in for the IBardCoreStructure library: the types that the service and its front ends exchange.
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.RemoteCommunication;
using Utils;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    /// <summary>
    /// What a front end shows the user for one logged-on user of the service.
    /// </summary>
    public interface IGuiProvider
    {
        ICFSTester GetCFSTester();
        void ShowNewQuickDownloadGui(ITransferSession transferSession);
        SelectAddResponse ShowSelectFolderToAddGui(bool isScheduleOrFilterSelectionEnabled);
        SelectAddResponse ShowSelectFolderToMoveGui();
        void ShowItemSharingGui(IShareElementActions logic);
        FilesSequenceUserQueryResult ShowFilesOverwriteQueryGui(string fileName);
        void ShowProcessingBarGui();
        void HideProcessingBarGui();
        void ShowErrorMessage(Exception ex);
        void ShowMessage(string message);
        void ShowUserMessagesWindow(IUserMessage message);
        IgnoreRetryCancelResult ShowFileExceedsQuotaDialog(string fileName);
        YesNoDialogResult ShowRemoveFromIBardConfirmation();
        YesNoDialogResult ShowRemoveProfileConfirmation(string profileName);
        YesNoDialogResult ConfirmSharingSynchronizedToWrite();
        void ShowOverwriteBlockingElements(IEnumerable<IBardVisualRemotePath> blockingElementsRemotePaths);
        string GetPathToRestoreTo();
        string GetPathToRestoreTo(IBardVisualRemotePath path);
        string GetMigrationUserLocalAppPath();
        void PostMessageToGui(Exception exception);
        void PostBackgroundMessage(Exception exception);
        void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem);
        void PostUserMessage(CollectedError errorMessage);
        void PostBackgroundMessage(Exception exception, bool notifyUser);
        void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem, bool notifyUser);
        IDictionary<ChangedLocalizationPair, SelectAddResponse> ShowUnsynchronizedAlertGui(ICollection<ChangedLocalizationPair> unsynchronizedPaths);
        ICollection<ChangedLocalizationPair> ShowMigrationAlertForm(IUserActionsFacade userActionsFacade, IUserQueriesFacade userQueriesFacade, ICollection<ChangedLocalizationPair> pathPair);
        YesNoDialogResult ShowYesNoDialog(string query);
        string ShowRenameElementDialog(string oldName);
        string ShowAddElementDialog();
        IgnoreRetryCancelResult ShowUnableToDeleteFileDialog();
        ITaskCompletionProcessRunner GetNewTaskCompletionProcessRunner(string targetPath);
        void ShowFilePropertiesForm(IBardVisualRemotePath path, IFile file, ICollection<IRemoteFileVersionData> prevVersions);
        void ShowFilePropertiesForm(IBardVisualRemotePath path, IFileSystemElement sysElement);
        void ShowPermissionsForm(IFileSystemHandle handle);
        DownloadRecoveryQueryResult ShowDownloadRecoveryBigGui(string overwrittenElementPath);
        FilesSequenceUserQueryResult ShowDownloadReviveGui(string overwrittenElementPath);
        FilesSequenceUserQueryResult ShowDownloadOverwriteGui(string overwrittenElementPath);
        bool IsValidWindowsHandle(IntPtr windowHandle);
        void ForceRefreshIBardWindow(IntPtr windowHandle);
        void KillIBardWindows();
        void OpenBrowser(string address);
        void CloseGui();
        bool TryExternalGuiAlive();
        void ShowDatabaseBackupWizardWindow(DBBackupData backupData);
        void PostExceptionNotRaised(Type exceptionType);
        void LogoutGui();
        string GetGuiUserName();
        ApplicationTrustLevel ShowAnotherProcessUseAPIWindow(string processImagePath);
        bool MatchesContext(GuiProviderContext context);
        bool IsInteractive { get; }
        void Ping();
        ExceptionUserNotifyPolicy ExceptionUserNotifyPolicy { get; }
        void NotifyCopyEnqueued();
    }

    /// <summary>
    /// Whose front ends a call is meant for: a Windows user (Sid), one program using the API
    /// (ApiGuid), or every front end (AllGui).
    /// </summary>
    [Serializable]
    public class GuiProviderContext
    {
        public static readonly GuiProviderContext AllGui = new GuiProviderContext(null);

        public GuiProviderContext(string sid)
        {
            Sid = sid;
        }

        public string Sid { get; private set; }
        public Guid ApiGuid { get; set; }
    }

    [Serializable]
    public class CollectedError
    {
        public enum Subsystem
        {
            General
        }

        public CollectedError(Exception error, Subsystem source)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }

    public enum ApplicationTrustLevel
    {
        No, Trusted, Untrusted, AlwaysUntrusted
    }

    public enum YesNoDialogResult
    {
        No, Yes
    }

    public enum IgnoreRetryCancelResult
    {
        Cancel, Ignore, Retry
    }

    public enum FilesSequenceUserQueryResult
    {
        Cancel, Overwrite, OverwriteAll, Skip, SkipAll
    }

    public enum DownloadRecoveryQueryResult
    {
        Cancel, Recover
    }

    [Serializable]
    public class SelectAddResponse
    {
    }
}

namespace IBardCoreStructure.HighLevelLogic
{
    /// <summary>
    /// Named string values kept by the application between runs.
    /// </summary>
    public interface IApplicationSettings
    {
        string GetValue(string name);
        void SetValue(string name, string value);
    }

    [Serializable]
    public class ChangedLocalizationPair
    {
    }

    public interface IUserActionsFacade
    {
    }

    public interface IUserQueriesFacade
    {
    }

    public interface IShareElementActions
    {
    }

    public interface ITaskCompletionProcessRunner
    {
    }
}

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IUserMessage
    {
        bool HasMessage { get; }
    }

    public interface IRemoteFileVersionData
    {
    }

    public enum AddressName
    {
        RsyncService
    }

    public interface IServersAddressing
    {
        void ConfigureAddresses(AddressName name, string[] addresses);
        string[] GetAddresses(AddressName name);
    }
}

namespace IBardCoreStructure.FunctionalSubsystems
{
    [Serializable]
    public abstract class AbstractPackageCompressionFeature
    {
        public bool IsEnabled { get; }
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.CachedFileSystem
{
    public interface ICFSTester
    {
    }

    public interface IFile
    {
    }

    public interface IFileSystemElement
    {
    }

    public interface IFileSystemHandle
    {
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data
{
    [Serializable]
    public class DBBackupData
    {
    }
}

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public interface ITransferSession
    {
    }
}

namespace IBardCommon.Paths
{
    public interface IBardVisualRemotePath
    {
    }

    /// <summary>
    /// A path on this machine.
    /// </summary>
    public class IBardLocalPath
    {
        readonly string _path;

        IBardLocalPath(string path)
        {
            _path = path;
        }

        public static IBardLocalPath Wrap(string path)
        {
            return new IBardLocalPath(path);
        }

        public IBardLocalPath GetParent()
        {
            return new IBardLocalPath(System.IO.Path.GetDirectoryName(_path.TrimEnd(System.IO.Path.DirectorySeparatorChar)));
        }

        public override string ToString()
        {
            return _path;
        }
    }
}

/*
 * Is the IGuiProvider that ServiceFacade wraps in its SwitchingGuiProvider, and it answers every
 * call without showing anything. Each call that reports an exception or a collected error goes
 * through OnMessageAdded, which wraps it in a CollectedError and raises MessageAdded. User
 * messages and database backup prompts go out through their own events. When an event has no
 * subscriber, its data is dropped. Dialog methods return fixed answers, and any method that would
 * return an object returns null instead.
 */
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using Utils;

namespace IBardService.GuiCommunication
{
    /// <summary>
    /// The silent provider that answers when no front end does. It matches no context, so it is
    /// only the fallback. Errors, backup prompts and user messages that reach it are raised as
    /// events, so they can be shown later; queries get the safe answer (no, cancel, ignore, null).
    /// </summary>
    class DummyGuiProvider : IGuiProvider
    {
        /// <summary>
        /// Created once and returned by the ExceptionUserNotifyPolicy property on every read.
        /// </summary>
        private readonly ExceptionUserNotifyPolicy _exceptionUserNotifyPolicy = new ExceptionUserNotifyPolicy();

        /// <summary>
        /// Raised by ShowErrorMessage, PostMessageToGui, PostUserMessage, and by each
        /// PostBackgroundMessage overload whose notifyUser is absent or true.
        /// </summary>
        public event EventHandler<MessageAddedEventArgs> MessageAdded;
        public event EventHandler<UserMessageArrivedEventArgs> UserMessageArrived;
        public event EventHandler<DbBackupDataReceivedEventArgs> DatabaseBackupAdded;

        /// <summary>
        /// The delegate is copied first, so a subscriber that leaves on another thread between the
        /// null check and the call cannot make the call throw.
        /// </summary>
        private void OnMessageAdded(CollectedError error)
        {
            var handler = MessageAdded;
            if (handler != null)
            {
                handler(this, new MessageAddedEventArgs(error));
            }
        }

        public ICFSTester GetCFSTester()
        {
            // Callers get null here, and from every other method that returns an object type.
            return null;
        }

        public void ShowNewQuickDownloadGui(ITransferSession transferSession)
        {
        }

        public SelectAddResponse ShowSelectFolderToAddGui(bool isScheduleOrFilterSelectionEnabled)
        {
            return null;
        }

        public SelectAddResponse ShowSelectFolderToMoveGui()
        {
            return null;
        }

        public void ShowItemSharingGui(IShareElementActions logic)
        {
        }

        /// <summary>
        /// Overwrite, revive, download-overwrite and download-recovery queries all return Cancel.
        /// </summary>
        public FilesSequenceUserQueryResult ShowFilesOverwriteQueryGui(string fileName)
        {
            return FilesSequenceUserQueryResult.Cancel;
        }

        public void ShowProcessingBarGui()
        {
        }

        public void HideProcessingBarGui()
        {
        }

        public void ShowErrorMessage(Exception ex)
        {
            // The exception becomes a General-subsystem error, as it does in PostMessageToGui and
            // in PostBackgroundMessage(exception).
            OnMessageAdded(new CollectedError(ex, CollectedError.Subsystem.General));
        }

        /// <summary>
        /// Plain text messages are dropped, because, unlike exceptions, no event carries them.
        /// </summary>
        public void ShowMessage(string message)
        {
        }

        public void ShowUserMessagesWindow(IUserMessage message)
        {
            // The IUserMessage is passed on unchanged in the event args.
            var handler = UserMessageArrived;
            if (handler != null)
            {
                handler(this, new UserMessageArrivedEventArgs(message));
            }
        }

        public IgnoreRetryCancelResult ShowFileExceedsQuotaDialog(string fileName)
        {
            // Quota and undeletable-file dialogs answer Ignore, where the overwrite queries answer
            // Cancel.
            return IgnoreRetryCancelResult.Ignore;
        }

        public YesNoDialogResult ShowRemoveFromIBardConfirmation()
        {
            // Every yes/no confirmation, including ShowYesNoDialog, answers No.
            return YesNoDialogResult.No;
        }

        public YesNoDialogResult ShowRemoveProfileConfirmation(string profileName)
        {
            return YesNoDialogResult.No;
        }

        public YesNoDialogResult ConfirmSharingSynchronizedToWrite()
        {
            return YesNoDialogResult.No;
        }

        public void ShowOverwriteBlockingElements(IEnumerable<IBardVisualRemotePath> blockingElementsRemotePaths)
        {
        }

        public string GetPathToRestoreTo()
        {
            // Both overloads return null whatever path is given.
            return null;
        }

        public string GetPathToRestoreTo(IBardVisualRemotePath path)
        {
            return null;
        }

        public string GetMigrationUserLocalAppPath()
        {
            return null;
        }

        public void PostMessageToGui(Exception exception)
        {
            OnMessageAdded(new CollectedError(exception, CollectedError.Subsystem.General));
        }

        public void PostBackgroundMessage(Exception exception)
        {
            OnMessageAdded(new CollectedError(exception, CollectedError.Subsystem.General));
        }

        public void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem)
        {
            OnMessageAdded(new CollectedError(exception, subsystem));
        }

        /// <summary>
        /// The caller's CollectedError is forwarded as is and keeps its own subsystem, while the
        /// other post methods build a new error.
        /// </summary>
        public void PostUserMessage(CollectedError errorMessage)
        {
            OnMessageAdded(errorMessage);
        }

        public void PostBackgroundMessage(Exception exception, bool notifyUser)
        {
            // When notifyUser is false, the exception is dropped with no event. When it is true,
            // this acts like PostBackgroundMessage(exception).
            if (notifyUser)
            {
                OnMessageAdded(new CollectedError(exception, CollectedError.Subsystem.General));
            }
        }

        public void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem, bool notifyUser)
        {
            // The same as the overload above, except that the given subsystem is kept.
            if (notifyUser)
            {
                OnMessageAdded(new CollectedError(exception, subsystem));
            }
        }

        public IDictionary<ChangedLocalizationPair, SelectAddResponse> ShowUnsynchronizedAlertGui(ICollection<ChangedLocalizationPair> unsynchronizedPaths)
        {
            // Returns null, not an empty dictionary.
            return null;
        }

        public ICollection<ChangedLocalizationPair> ShowMigrationAlertForm(IUserActionsFacade userActionsFacade, IUserQueriesFacade userQueriesFacade, ICollection<ChangedLocalizationPair> pathPair)
        {
            return null;
        }

        public YesNoDialogResult ShowYesNoDialog(string query)
        {
            return YesNoDialogResult.No;
        }

        public string ShowRenameElementDialog(string oldName)
        {
            return null;
        }

        public string ShowAddElementDialog()
        {
            return null;
        }

        public IgnoreRetryCancelResult ShowUnableToDeleteFileDialog()
        {
            return IgnoreRetryCancelResult.Ignore;
        }

        public ITaskCompletionProcessRunner GetNewTaskCompletionProcessRunner(string targetPath)
        {
            return null;
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath path, IFile file, ICollection<IRemoteFileVersionData> prevVersions)
        {
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath path, IFileSystemElement sysElement)
        {
        }

        public void ShowPermissionsForm(IFileSystemHandle handle)
        {
        }

        public DownloadRecoveryQueryResult ShowDownloadRecoveryBigGui(string overwrittenElementPath)
        {
            return DownloadRecoveryQueryResult.Cancel;
        }

        public FilesSequenceUserQueryResult ShowDownloadReviveGui(string overwrittenElementPath)
        {
            return FilesSequenceUserQueryResult.Cancel;
        }

        public FilesSequenceUserQueryResult ShowDownloadOverwriteGui(string overwrittenElementPath)
        {
            return FilesSequenceUserQueryResult.Cancel;
        }

        public bool IsValidWindowsHandle(IntPtr windowHandle)
        {
            // Returns false for any handle, IntPtr.Zero included.
            return false;
        }

        public void ForceRefreshIBardWindow(IntPtr windowHandle)
        {
        }

        public void KillIBardWindows()
        {
        }

        public void OpenBrowser(string address)
        {
        }

        public void CloseGui()
        {
        }

        public bool TryExternalGuiAlive()
        {
            return false;
        }

        public void ShowDatabaseBackupWizardWindow(DBBackupData backupData)
        {
            // The backup data goes out unchanged in DatabaseBackupAdded.
            var handler = DatabaseBackupAdded;
            if (handler != null)
            {
                handler(this, new DbBackupDataReceivedEventArgs(backupData));
            }
        }

        public void PostExceptionNotRaised(Type exceptionType)
        {
        }

        public void LogoutGui()
        {
        }

        public string GetGuiUserName()
        {
            return null;
        }

        public ApplicationTrustLevel ShowAnotherProcessUseAPIWindow(string processImagePath)
        {
            // No is neither Trusted nor AlwaysUntrusted, so TrustedApplicationsManager denies the
            // program for that call and stores nothing.
            return ApplicationTrustLevel.No;
        }

        public bool MatchesContext(GuiProviderContext context)
        {
            // Returns false for every context, GuiProviderContext.AllGui included.
            return false;
        }

        public bool IsInteractive
        {
            // Reports itself as non-interactive at all times.
            get { return false; }
        }

        /// <summary>
        /// The empty body returns at once and never throws.
        /// </summary>
        public void Ping()
        {
        }

        public ExceptionUserNotifyPolicy ExceptionUserNotifyPolicy
        {
            get { return _exceptionUserNotifyPolicy; }
        }

        public void NotifyCopyEnqueued()
        {
        }
    }

    /// <summary>
    /// Carries the one CollectedError from OnMessageAdded, which is fixed at construction.
    /// </summary>
    class MessageAddedEventArgs : EventArgs
    {
        public MessageAddedEventArgs(CollectedError collectedError)
        {
            CollectedError = collectedError;
        }

        public CollectedError CollectedError { get; private set; }
    }

    /// <summary>
    /// Carries the IUserMessage from ShowUserMessagesWindow, which is fixed at construction.
    /// </summary>
    class UserMessageArrivedEventArgs : EventArgs
    {
        public UserMessageArrivedEventArgs(IUserMessage message)
        {
            Message = message;
        }

        public IUserMessage Message { get; private set; }
    }

    /// <summary>
    /// Carries the DBBackupData from ShowDatabaseBackupWizardWindow, which is fixed at
    /// construction.
    /// </summary>
    class DbBackupDataReceivedEventArgs : EventArgs
    {
        public DbBackupDataReceivedEventArgs(DBBackupData backupData)
        {
            BackupData = backupData;
        }

        public DBBackupData BackupData { get; private set; }
    }
}

/*
 * Non-interactive IGuiProvider that lets core logic run with no user present. Requests to show a
 * window, dialog or message either do nothing, return a fixed answer, or throw
 * NotSupportedException. Questions with an accepted default get it silently: overwrite everything,
 * ignore quota problems, deny trust. Questions that need real user input throw instead. Besides
 * the constructor, only three members touch state: MatchesContext compares the stored context's
 * ApiGuid, Ping forwards to the callback, and ExceptionUserNotifyPolicy lazily creates one shared
 * policy object under a lock.
 */
using System;
using System.Collections.Generic;
using IBardCommon.Paths;
using IBardCoreStructure.FunctionalSubsystems.CachedFileSystem;
using IBardCoreStructure.FunctionalSubsystems.DatabaseBackup.Data;
using IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardService.IPC;
using iBard24.Api;

namespace IBardService.GuiCommunication
{
    [Serializable]
    class ApiGuiProvider : IGuiProvider
    {
        /// <summary>
        /// Identifies which client this provider serves; only its ApiGuid is used, in
        /// MatchesContext.
        /// </summary>
        private readonly GuiProviderContext _guiProviderContext;
        /// <summary>
        /// Used only by Ping; any exception the callback throws reaches the caller of Ping.
        /// </summary>
        private readonly IApiCallback _callback;
        /// <summary>
        /// Created on the first read of ExceptionUserNotifyPolicy and reused afterwards; guarded by
        /// the lock object below.
        /// </summary>
        private Utils.ExceptionUserNotifyPolicy _exceptionUserNotifyPolicy;
        private readonly object _exceptionUserNotifyPolicySyncLock = new object();

        public ApiGuiProvider(GuiProviderContext guiProviderContext, IApiCallback callback)
        {
            _guiProviderContext = guiProviderContext;
            _callback = callback;
        }

        public ICFSTester GetCFSTester()
        {
            // No file-system tester is available here, so callers get null and must handle it.
            return null;
        }

        /// <summary>
        /// Quick downloads open no window here, and the transfer session is not used.
        /// </summary>
        public void ShowNewQuickDownloadGui(ITransferSession transferSession)
        {
        }


        /// <summary>
        /// Folder selection needs a real choice and has no default answer, so callers must not
        /// route it to this provider.
        /// </summary>
        public SelectAddResponse ShowSelectFolderToAddGui(bool isScheduleOrFilterSelectionEnabled)
        {
            throw new NotSupportedException();
        }

        public SelectAddResponse ShowSelectFolderToMoveGui()
        {
            throw new NotSupportedException();
        }

        public void ShowItemSharingGui(IShareElementActions logic)
        {
        }
        
        /// <summary>
        /// Answers every overwrite question with OverwriteAll, so file sequences overwrite existing
        /// files without pausing for a decision.
        /// </summary>
        public FilesSequenceUserQueryResult ShowFilesOverwriteQueryGui(string fileName)
        {
            return FilesSequenceUserQueryResult.OverwriteAll;
        }

        public void ShowProcessingBarGui()
        {
        }

        public void HideProcessingBarGui()
        {
        }

        /// <summary>
        /// Errors and messages are dropped; nothing is shown or queued.
        /// </summary>
        public void ShowErrorMessage(Exception ex)
        {
        }

        public void ShowMessage(string message)
        {
        }

        public void ShowUserMessagesWindow(IBardCoreStructure.RemoteCommunication.IUserMessage message)
        {
        }

        /// <summary>
        /// Always answers Ignore, never Retry or Cancel.
        /// </summary>
        public IgnoreRetryCancelResult ShowFileExceedsQuotaDialog(string fileName)
        {
            return IgnoreRetryCancelResult.Ignore;
        }

        /// <summary>
        /// Confirmations that remove profiles or items, or change sharing, have no default here and
        /// throw.
        /// </summary>
        public YesNoDialogResult ShowRemoveFromIBardConfirmation()
        {
            throw new NotSupportedException();
        }

        public YesNoDialogResult ShowRemoveProfileConfirmation(string profileName)
        {
            throw new NotSupportedException();
        }

        public YesNoDialogResult ConfirmSharingSynchronizedToWrite()
        {
            throw new NotSupportedException();
        }

        public void ShowOverwriteBlockingElements(IEnumerable<IBardVisualRemotePath> blockingElementsRemotePaths)
        {
        }

        public string GetPathToRestoreTo()
        {
            throw new NotSupportedException();
        }

        public string GetPathToRestoreTo(IBardVisualRemotePath path)
        {
            throw new NotSupportedException();
        }

        public string GetMigrationUserLocalAppPath()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Posted exceptions and user messages are all discarded, with or without a subsystem or
        /// notify flag.
        /// </summary>
        public void PostMessageToGui(Exception exception)
        {
        }

        public void PostBackgroundMessage(Exception exception)
        {
        }

        public void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem)
        {
        }

        public void PostUserMessage(IBardCoreStructure.HighLevelLogic.GUI.CollectedError errorMessage)
        {
        }

        public void PostBackgroundMessage(Exception exception, bool notifyUser)
        {
        }

        public void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem, bool notifyUser)
        {
        }

        /// <summary>
        /// Migration and unsynchronized-path alerts need a decision for each path, so they are
        /// unsupported.
        /// </summary>
        public IDictionary<ChangedLocalizationPair, SelectAddResponse> ShowUnsynchronizedAlertGui(ICollection<ChangedLocalizationPair> unsynchronizedPaths)
        {
            throw new NotSupportedException();
        }

        public ICollection<ChangedLocalizationPair> ShowMigrationAlertForm(IUserActionsFacade userActionsFacade, IUserQueriesFacade userQueriesFacade, ICollection<ChangedLocalizationPair> pathPair)
        {
            throw new NotSupportedException();
        }

        public YesNoDialogResult ShowYesNoDialog(string query)
        {
            throw new NotSupportedException();
        }

        public string ShowRenameElementDialog(string oldName)
        {
            throw new NotSupportedException();
        }

        public string ShowAddElementDialog()
        {
            throw new NotSupportedException();
        }

        public IgnoreRetryCancelResult ShowUnableToDeleteFileDialog()
        {
            throw new NotSupportedException();
        }

        public ITaskCompletionProcessRunner GetNewTaskCompletionProcessRunner(string targetPath)
        {
            throw new NotSupportedException();
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath path, IFile file, ICollection<IBardCoreStructure.RemoteCommunication.IRemoteFileVersionData> prevVersions)
        {
            throw new NotSupportedException();
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath path, IFileSystemElement sysElement)
        {
            throw new NotSupportedException();
        }

        public void ShowPermissionsForm(IFileSystemHandle handle)
        {
            throw new NotSupportedException();
        }

        public DownloadRecoveryQueryResult ShowDownloadRecoveryBigGui(string overwrittenElementPath)
        {
            throw new NotSupportedException();
        }

        public FilesSequenceUserQueryResult ShowDownloadReviveGui(string overwrittenElementPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Behaves like ShowFilesOverwriteQueryGui and overwrites without asking; the revive and
        /// recovery variants above throw instead.
        /// </summary>
        public FilesSequenceUserQueryResult ShowDownloadOverwriteGui(string overwrittenElementPath)
        {
            return FilesSequenceUserQueryResult.OverwriteAll;
        }

        /// <summary>
        /// With no windows, no handle is reported valid, and the refresh, kill, browser and close
        /// calls below do nothing.
        /// </summary>
        public bool IsValidWindowsHandle(IntPtr windowHandle)
        {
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

        /// <summary>
        /// Always reports the external GUI as alive; this provider never reports it dead.
        /// </summary>
        public bool TryExternalGuiAlive()
        {
            return true;
        }

        public void ShowDatabaseBackupWizardWindow(DBBackupData backupData)
        {
        }

        public void PostExceptionNotRaised(Type exceptionType)
        {
        }

        public void LogoutGui()
        {
        }

        public string GetGuiUserName()
        {
            return "";
        }

        /// <summary>
        /// A process asking to use the API is never granted trust through this provider.
        /// </summary>
        public ApplicationTrustLevel ShowAnotherProcessUseAPIWindow(string processImagePath)
        {
            return ApplicationTrustLevel.No;
        }

        /// <summary>
        /// Two contexts match when their ApiGuid values are equal; other context fields are
        /// ignored. context must not be null.
        /// </summary>
        public bool MatchesContext(GuiProviderContext context)
        {
            return context.ApiGuid == _guiProviderContext.ApiGuid;
        }

        /// <summary>
        /// False tells callers that no user can answer prompts through this provider.
        /// </summary>
        public bool IsInteractive
        {
            get { return false; }
        }

        public void Ping()
        {
            _callback.Ping();
        }

        public Utils.ExceptionUserNotifyPolicy ExceptionUserNotifyPolicy
        {
            get
            {
                // The lock makes the lazy creation happen once even when several threads read at
                // the same time, so all readers share one policy.
                lock (_exceptionUserNotifyPolicySyncLock)
                {
                    if (_exceptionUserNotifyPolicy == null)
                    {
                        _exceptionUserNotifyPolicy = new Utils.ExceptionUserNotifyPolicy();
                    }
                    return _exceptionUserNotifyPolicy;
                }
            }
        }

        public void NotifyCopyEnqueued()
        {
        }
    }
}

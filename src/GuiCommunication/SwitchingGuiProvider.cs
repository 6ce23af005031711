/*
 * Fans GUI requests out to a list of registered GUI providers, with a default provider that is
 * always added first and is used when no registered provider completes a call. Each interface
 * method wraps its call in a lambda and hands it to one of two CollectRemotingError overloads,
 * which pick targets by the calling thread's context, log and unregister providers that fail with
 * RemotingException, and otherwise fall back to the default provider. Items that the default
 * provider raises events for are buffered and replayed to the first interactive GUI that
 * registers. Registration and removal run under one lock and end by raising GuiStatusChanged
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Serialization;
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
    class SwitchingGuiProvider : IGuiProvider
    {
        /// <summary>
        /// Each thread has its own copy, so a context set on one thread routes only that thread's
        /// calls; a thread that never set it sees the enum's default value.
        /// </summary>
        [ThreadStatic]
        private static GuiProviderContext _currentContext;
        /// <summary>
        /// Fallback target used when no registered provider completes a call; its events feed the
        /// buffers replayed by PostAllMessages.
        /// </summary>
        private readonly DummyGuiProvider _defaultGuiProvider;
        private readonly object _listLockObject = new object();
        private readonly object _dbBackupListLock = new object();
        private readonly object _userMessageLock = new object();
        private readonly object _guiLockObject = new object();
        /// <summary>
        /// Holds the default provider plus every registered GUI; changed only under _guiLockObject,
        /// while forwarding loops enumerate a ToList snapshot.
        /// </summary>
        private List<IGuiProvider> _currentGuiProvider = new List<IGuiProvider>();
        /// <summary>
        /// True while an interactive provider is known to be registered; UnRegisterGuiProvider
        /// compares it with HasInteractive to detect that the last interactive GUI went away.
        /// </summary>
        private bool _isInteractiveRegistrated;
        /// <summary>
        /// Errors the default provider reported while no interactive GUI was registered; swapped
        /// for an empty list by PostAllMessages.
        /// </summary>
        private List<CollectedError> _collectedErrors;
        private readonly object _guiStatusLockObject = new object();
        /// <summary>
        /// Only the most recent user message is kept, because each UserMessageArrived event
        /// overwrites the previous one.
        /// </summary>
        private IUserMessage _userMessage;
        private List<DBBackupData> _collectedDBBackupData;
        private readonly ThreadSafeEventWrapper<GuiStatusChangedEventArgs> _guiStatusChanged = new ThreadSafeEventWrapper<GuiStatusChangedEventArgs>();
        private ExceptionUserNotifyPolicy exceptionUserNotifyPolicy;
        private readonly object _exceptionUserNotifyPolicySyncLock = new object();

        /// <summary>
        /// The default provider goes into the list before any GUI registers, and its events are
        /// subscribed so that what it receives can later be replayed to a real GUI.
        /// </summary>
        public SwitchingGuiProvider(DummyGuiProvider defaultGuiProvider)
        {
            _listLockObject = new object();
            _guiLockObject = new object();
            _collectedErrors = new List<CollectedError>();
            _collectedDBBackupData = new List<DBBackupData>();
            _defaultGuiProvider = defaultGuiProvider;
            _currentGuiProvider.Add(defaultGuiProvider);
            _defaultGuiProvider.MessageAdded += OnMessageAddedDelegate;
            _defaultGuiProvider.UserMessageArrived += UserMessageArrivedDelegate;
            _defaultGuiProvider.DatabaseBackupAdded += DatabaseBackupAddedDeleagte;
        }

        /// <summary>
        /// Runs when the default provider reports an error; the lock pairs with the list swap in
        /// PostAllMessages so an error is never lost between the swap and the add.
        /// </summary>
        private void OnMessageAddedDelegate(object sender, MessageAddedEventArgs e)
        {
            lock (_listLockObject)
            {
                _collectedErrors.Add(e.CollectedError);
            }
        }

        private void UserMessageArrivedDelegate(object sender, UserMessageArrivedEventArgs e)
        {
            lock (_userMessageLock)
            {
                this._userMessage = e.Message;
            }
        }

        /// <summary>
        /// Buffers backup data the same way as errors, under a separate lock so the two buffers do
        /// not block each other.
        /// </summary>
        private void DatabaseBackupAddedDeleagte(object sender, DbBackupDataReceivedEventArgs e)
        {
            lock (_dbBackupListLock)
            {
                _collectedDBBackupData.Add(e.BackupData);
            }
        }

        #region Implementation of IGuiProvider

        #region GuiStatusChange support methods
        /// <summary>
        /// Handlers are kept in the thread-safe wrapper and raised through OnGuiStatusChanged after
        /// each registration change.
        /// </summary>
        public event EventHandler<GuiStatusChangedEventArgs> GuiStatusChanged
        {
            add { _guiStatusChanged.AddHandler(value); }
            remove { _guiStatusChanged.RemoveHandler(value); }
        }

        private void OnGuiStatusChanged(GuiStatusChangedEventArgs e)
        {
            _guiStatusChanged.Raise(this, e);
        }

        /// <summary>
        /// Passes !IsEmpty as the third argument: with the default provider plus one GUI the count
        /// is 2 and the flag is true; with one entry left it is false.
        /// </summary>
        private void OnGuiStatusChanged(ChangeAction changeAction, bool interactiveChanged, int noOfAffected)
        {
            OnGuiStatusChanged(new GuiStatusChangedEventArgs(changeAction, interactiveChanged, !IsEmpty, noOfAffected));
        }
        #endregion

        #region Implementation of IGuiProvider

        /// <summary>
        /// Reads IsInteractive before taking the lock, since it may be a remote call. A second
        /// interactive GUI is refused while one is present; any exception raises RegistrationFailed
        /// and is rethrown, so the caller sees the original error.
        /// </summary>
        public void RegisterGuiProvider(IGuiProvider guiProvider)
        {
            if (guiProvider == null)
                throw new ArgumentNullException("guiProvider");
            bool isInteractive;
            try
            {
                isInteractive = guiProvider.IsInteractive;
                lock(_guiLockObject)
                {
                    // The flag is set only when no interactive GUI is present yet; registering a
                    // non-interactive GUI alongside an interactive one leaves it true.
                    if (HasInteractive)
                    {
                        if (isInteractive)
                            throw new Exception("Ten sam użytkownik iBard24 nie może korzystać z dwóch graficznych interfejsów użytkownika na tym samym komputerze. Zamknij drugą sesję i spróbuj ponownie.");
                    }
                    else
                    {
                        this._isInteractiveRegistrated = isInteractive;
                    }
                    Logger.WriteText("Adding GUI " + guiProvider.GetType());
                    _currentGuiProvider.Add(guiProvider);
                    // Only interactive GUIs receive the replay, so buffered items wait until a
                    // user-facing GUI arrives. The call re-enters _guiLockObject on the same
                    // thread, which Monitor allows.
                    if (isInteractive)
                        PostAllMessages(guiProvider);
                }
                // Raised after the lock is released, so handlers that call back into this object
                // cannot deadlock on it.
                OnGuiStatusChanged(ChangeAction.Registred, isInteractive, 1);
            }
            catch(Exception)
            {
                OnGuiStatusChanged(ChangeAction.RegistrationFailed, false, 0);
                throw;
            }
        }


        /// <summary>
        /// First drops every provider that no longer answers Ping, then removes the given one if it
        /// still answers. Example: the list is [default, GUI] and the GUI process has died; the
        /// first loop removes it (count 1), the guiProvider Ping fails and is swallowed, and
        /// interactiveChange comes out true because the flag was set and HasInteractive is now
        /// false.
        /// </summary>
        public void UnRegisterGuiProvider(IGuiProvider guiProvider)
        {
            if (guiProvider == null)
                throw new ArgumentNullException("guiProvider");
            bool interactiveChange;
            int affectedNumber = 0;
            lock (_guiLockObject)
            {
                Logger.WriteText("Removing GUI");
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet. Exceptions other than RemotingException from Ping leave the method without
                // raising the event.
                for (int i = _currentGuiProvider.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        _currentGuiProvider[i].Ping();
                    }
                    catch (RemotingException)
                    {
                        _currentGuiProvider.RemoveAt(i);
                        affectedNumber++;
                    }
                }
                
                // A provider whose Ping fails here was already dropped by the loop above, so only
                // a live provider needs the equality search.
                try
                {
                    guiProvider.Ping();
                    for (int i = 0; i < _currentGuiProvider.Count; i++)
                    {
                        try
                        {
                            // Removes just the first match and stops, so the affected count rises
                            // by at most one in this loop.
                            if (_currentGuiProvider[i].Equals(guiProvider))
                            {
                                _currentGuiProvider.RemoveAt(i);
                                affectedNumber++;
                                break;
                            }
                        }
                        catch (RemotingException e)
                        {
                            Logger.WriteException(e);
                        }
                    }
                }
                catch (RemotingException)
                {
                }
                // interactiveChange is true only on the transition from having an interactive GUI
                // to having none; the flag is then re-synced for the next call.
                interactiveChange = _isInteractiveRegistrated && !HasInteractive;
                _isInteractiveRegistrated = HasInteractive;
            }
            OnGuiStatusChanged(ChangeAction.UnRegistred, interactiveChange, affectedNumber);
        }

        /// <summary>
        /// Hands the buffered errors, backup wizards and the latest user message to one provider,
        /// under the GUI lock. Each buffer is swapped out under its own lock and delivered outside
        /// it, so new events can keep arriving. Items are consumed once: one that fails with
        /// RemotingException or NotSupportedException is dropped, not re-buffered.
        /// </summary>
        public void PostAllMessages(IGuiProvider guiProvider)
        {
            lock(_guiLockObject)
            {
                List<CollectedError> tmpColErr;
                lock (_listLockObject)
                {
                    tmpColErr = _collectedErrors;
                    _collectedErrors = new List<CollectedError>();
                }
                foreach (CollectedError error in tmpColErr)
                {
                    try
                    {
                        guiProvider.PostUserMessage(error);
                    }
                    catch (RemotingException)
                    {
                    }
                    catch (NotSupportedException)
                    {
                    }
                }

                List<DBBackupData> tmpDBBackupDataCollection;
                lock (_dbBackupListLock)
                {
                    tmpDBBackupDataCollection = _collectedDBBackupData;
                    _collectedDBBackupData = new List<DBBackupData>();
                }
                foreach (DBBackupData backupData in tmpDBBackupDataCollection)
                {
                    try
                    {
                        guiProvider.ShowDatabaseBackupWizardWindow(backupData);
                    }
                    catch (RemotingException)
                    {
                    }
                    catch (NotSupportedException)
                    {
                    }
                }

                IUserMessage message;
                lock (_userMessageLock)
                {
                    message = _userMessage;
                    _userMessage = null;
                }
                // The stored message is cleared even when HasMessage is false, so an empty message
                // is discarded rather than kept for the next GUI.
                if (message != null && message.HasMessage)
                {
                    try
                    {
                        guiProvider.ShowUserMessagesWindow(message);
                    }
                    catch (RemotingException)
                    {
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Void calls go through the Action overload, so with the AllGui context every registered
        /// provider is logged out.
        /// </summary>
        public void LogoutGui()
        {
            CollectRemotingError(guiProvider => guiProvider.LogoutGui());
        }

        #endregion

        #endregion

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private T CollectRemotingError<T>(Func<IGuiProvider, T> method)
        {
            var success = false;
            T res = default(T);
            foreach (var guiProvider in _currentGuiProvider.ToList()) // make a copy to avoid trouble with enumeration modifying
            {
                try
                {
                    if (_currentContext == GuiProviderContext.AllGui)
                        throw new InvalidOperationException("Cannot apply to all gui providers method whitch returns a value");
                    // Non-matching providers are skipped, so they neither count as success nor get
                    // unregistered.
                    if (!guiProvider.MatchesContext(_currentContext))
                        continue;

                    res = IBardCommon.Extensions.RetryOnEvilRemotingException(() => method(guiProvider));

                    success = true;
                }
                catch (NotSupportedException)
                {
                    // method not supported - ignore                    
                }
                catch (RemotingException e)
                {
                    Logger.WriteException(e);
                    UnRegisterGuiProvider(guiProvider);
                }
            }
            if (success)
                return res;
            return method(_defaultGuiProvider);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CollectRemotingError(Action<IGuiProvider> method)
        {
            var success = false;
            foreach (var guiProvider in _currentGuiProvider.ToList()) // make a copy to avoid trouble with enumeration modifying
            {
                try
                {
                    if (_currentContext != GuiProviderContext.AllGui && !guiProvider.MatchesContext(_currentContext))
                        continue;
                    IBardCommon.Extensions.RetryOnEvilRemotingException(() => method(guiProvider));
                    
                    success = true;
                }
                catch (NotSupportedException)
                {
                    // method not supported - ignore
                }
                catch (RemotingException e)
                {
                    Logger.WriteException(e);
                    UnRegisterGuiProvider(guiProvider);
                }
            }
            if (success)
                return;
            method(_defaultGuiProvider);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void HandleNotSerializedException(Exception ex, Action<Exception> action)
        {
            try
            {
                action(ex);
            }
            catch (SerializationException)
            {
                action(TransformNotSerializedException(ex, true));
            }
        }

        /// <summary>
        /// Replaces an exception whose type is not marked serializable, or any exception when force
        /// is true, with a NotSupportedException of the same message; the original type, stack
        /// trace and inner exception are not carried over. A serializable exception with force
        /// false is returned unchanged.
        /// </summary>
        private Exception TransformNotSerializedException(Exception errorMessage, bool force)
        {
            Exception res = errorMessage;
            if ((!errorMessage.GetType().IsSerializable) || force)
                res = new NotSupportedException(errorMessage.Message);
            return res;
        }

        #region Implementation of IGuiProvider

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public string GetPathToRestoreTo(IBardVisualRemotePath path)
        {
            // Value-returning dialogs use the generic overload, so the answer comes from the last
            // matching provider that responded, or from the default provider.
            return CollectRemotingError(guiProvider => guiProvider.GetPathToRestoreTo(path));
        }

        public string GetMigrationUserLocalAppPath()
        {
            return CollectRemotingError(guiProvider => guiProvider.GetMigrationUserLocalAppPath());
        }

        public void PostMessageToGui(Exception exception)
        {
            // The conversion runs once before the fan-out, so every provider receives the same
            // exception object.
            var ex = TransformNotSerializedException(exception, false);
            CollectRemotingError(guiProvider => HandleNotSerializedException(ex, guiProvider.PostMessageToGui));
        }

        public virtual void ShowNewQuickDownloadGui(ITransferSession transferSession)
        {
            CollectRemotingError(guiProvider => guiProvider.ShowNewQuickDownloadGui(transferSession));
        }

        public virtual SelectAddResponse ShowSelectFolderToAddGui(bool isScheduleOrFilterSelectionEnabled)
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowSelectFolderToAddGui(isScheduleOrFilterSelectionEnabled));
        }

        public virtual void OpenBrowser(string address)
        {
            CollectRemotingError(guiProvider => guiProvider.OpenBrowser(address));
        }

        public virtual SelectAddResponse ShowSelectFolderToMoveGui()
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowSelectFolderToMoveGui());
        }

        public virtual void ShowItemSharingGui(IShareElementActions logic)
        {
            CollectRemotingError(guiProvider => guiProvider.ShowItemSharingGui(logic));
        }

        public virtual FilesSequenceUserQueryResult ShowFilesOverwriteQueryGui(string fileName)
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowFilesOverwriteQueryGui(fileName));
        }

        public virtual void ShowProcessingBarGui()
        {
            CollectRemotingError(guiProvider => guiProvider.ShowProcessingBarGui());
        }

        public virtual void HideProcessingBarGui()
        {
            CollectRemotingError(guiProvider => guiProvider.HideProcessingBarGui());
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public virtual void ShowErrorMessage(Exception errorMessage)
        {
            var ex = TransformNotSerializedException(errorMessage, false);
            // The lambda adapts ShowErrorMessage to Action<Exception> so a SerializationException
            // triggers the message-only retry.
            CollectRemotingError(guiProvider => HandleNotSerializedException(ex, m => guiProvider.ShowErrorMessage(m)));
        }

        public virtual void ShowMessage(string message)
        {
            CollectRemotingError(guiProvider => guiProvider.ShowMessage(message));
        }

        public virtual void ShowUserMessagesWindow(IUserMessage message)
        {
            CollectRemotingError(guiProvider => guiProvider.ShowUserMessagesWindow(message));
        }

        public virtual IgnoreRetryCancelResult ShowFileExceedsQuotaDialog(string fileName)
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowFileExceedsQuotaDialog(fileName));
        }

        public virtual YesNoDialogResult ShowRemoveFromIBardConfirmation()
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowRemoveFromIBardConfirmation());
        }
        
        public YesNoDialogResult ShowRemoveProfileConfirmation(string profileName)
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowRemoveProfileConfirmation(profileName));
        }

        public virtual YesNoDialogResult ConfirmSharingSynchronizedToWrite()
        {
            return CollectRemotingError(guiProvider => guiProvider.ConfirmSharingSynchronizedToWrite());
        }
        
        public virtual void ShowOverwriteBlockingElements(IEnumerable<IBardVisualRemotePath> blockingElementsRemotePaths)
        {
            CollectRemotingError(guiProvider => guiProvider.ShowOverwriteBlockingElements(blockingElementsRemotePaths));
        }

        public virtual string GetPathToRestoreTo()
        {
            return CollectRemotingError(guiProvider => guiProvider.GetPathToRestoreTo());
        }

        public virtual void PostBackgroundMessage(Exception exception)
        {
            var ex = TransformNotSerializedException(exception, false);
            CollectRemotingError(guiProvider => HandleNotSerializedException(ex, guiProvider.PostBackgroundMessage));
        }

        public virtual void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem)
        {
            var ex = TransformNotSerializedException(exception, false);
            // The subsystem is captured in the lambda, so the retry with the converted exception
            // keeps the same subsystem.
            CollectRemotingError(guiProvider => HandleNotSerializedException(ex, e => guiProvider.PostBackgroundMessage(e, subsystem)));
        }

        public void PostUserMessage(CollectedError errorMessage)
        {
            CollectRemotingError(guiProvider => guiProvider.PostUserMessage(errorMessage));
        }

        public void PostBackgroundMessage(Exception exception, bool notifyUser)
        {
            var ex = TransformNotSerializedException(exception, false);
            // The notifyUser flag is passed unchanged on both the first attempt and the
            // serialization retry.
            CollectRemotingError(guiProvider => HandleNotSerializedException(ex, e => guiProvider.PostBackgroundMessage(e, notifyUser)));
        }

        public void PostBackgroundMessage(Exception exception, CollectedError.Subsystem subsystem, bool notifyUser)
        {
            var ex = TransformNotSerializedException(exception, false);
            CollectRemotingError(guiProvider => HandleNotSerializedException(ex, e => guiProvider.PostBackgroundMessage(e, subsystem, notifyUser)));
        }

        public virtual YesNoDialogResult ShowYesNoDialog(string query)
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowYesNoDialog(query));
        }

        public virtual string ShowRenameElementDialog(string oldName)
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowRenameElementDialog(oldName));
        }

        public string ShowAddElementDialog()
        {
            return null;
        }

        public IgnoreRetryCancelResult ShowUnableToDeleteFileDialog()
        {
            return CollectRemotingError(guiProvider => guiProvider.ShowUnableToDeleteFileDialog());
        }

        public ITaskCompletionProcessRunner GetNewTaskCompletionProcessRunner(string targetPath)
        {
            return CollectRemotingError(guiProvider => guiProvider.GetNewTaskCompletionProcessRunner(targetPath));
        }

        public IDictionary<ChangedLocalizationPair, SelectAddResponse> ShowUnsynchronizedAlertGui(ICollection<ChangedLocalizationPair> unsynchronizedPaths)
        {
            // The dictionary returned is the one produced by a single provider; answers from
            // several providers are not merged.
            return CollectRemotingError(provider => provider.ShowUnsynchronizedAlertGui(unsynchronizedPaths));
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath path, IFile file, ICollection<IRemoteFileVersionData> prevVersions)
        {
            CollectRemotingError(provider => provider.ShowFilePropertiesForm(path, file, prevVersions));
        }

        public void ShowFilePropertiesForm(IBardVisualRemotePath path, IFileSystemElement sysElement)
        {
            CollectRemotingError(provider => provider.ShowFilePropertiesForm(path, sysElement));
        }

        public void ShowPermissionsForm(IFileSystemHandle handle)
        {
            CollectRemotingError(provider => provider.ShowPermissionsForm(handle));
        }

        public DownloadRecoveryQueryResult ShowDownloadRecoveryBigGui(string overwrittenElementPath)
        {
            return CollectRemotingError(provider => provider.ShowDownloadRecoveryBigGui(overwrittenElementPath));
        }

        public FilesSequenceUserQueryResult ShowDownloadReviveGui(string overwrittenElementPath)
        {
            return CollectRemotingError(provider => provider.ShowDownloadReviveGui(overwrittenElementPath));
        }

        public FilesSequenceUserQueryResult ShowDownloadOverwriteGui(string overwrittenElementPath)
        {
            return CollectRemotingError(provider => provider.ShowDownloadOverwriteGui(overwrittenElementPath));
        }

        public ICollection<ChangedLocalizationPair> ShowMigrationAlertForm(IUserActionsFacade userActionsFacade, IUserQueriesFacade userQueriesFacade, ICollection<ChangedLocalizationPair> pathPair)
        {
            return CollectRemotingError(provider => provider.ShowMigrationAlertForm(userActionsFacade,userQueriesFacade,pathPair));
        }

        public bool IsValidWindowsHandle(IntPtr windowHandle)
        {
            // With several matching providers, the bool reflects only the last one that answered,
            // or the default provider if none did.
            return CollectRemotingError(provider => provider.IsValidWindowsHandle(windowHandle));
        }

        public void KillIBardWindows()
        {
            CollectRemotingError(provider => provider.KillIBardWindows());
        }

        public void CloseGui()
        {
            CollectRemotingError(provider => provider.CloseGui());
        }

        public bool TryExternalGuiAlive()
        {
            // The result comes from a provider that answered; when none matches the context, the
            // default provider's answer is returned.
            return CollectRemotingError(provider => provider.TryExternalGuiAlive());
        }

        public void ForceRefreshIBardWindow(IntPtr windowHandle)
        {
            CollectRemotingError(provider => provider.ForceRefreshIBardWindow(windowHandle));           
        }

        public void ShowDatabaseBackupWizardWindow(DBBackupData backupData)
        {
            CollectRemotingError(provider => provider.ShowDatabaseBackupWizardWindow(backupData));
        }

        public void PostExceptionNotRaised(Type exceptionType)
        {
            CollectRemotingError(provider => provider.PostExceptionNotRaised(exceptionType));
        }

        /// <summary>
        /// Drops only the pending user message; buffered errors and backup data stay for the next
        /// interactive GUI.
        /// </summary>
        internal void ClearPendingUserSpecificOperations()
        {
            lock(_userMessageLock)
            {
                _userMessage = null;
            }
        }

        public ICFSTester GetCFSTester()
        {
            return CollectRemotingError(provider => provider.GetCFSTester());
        }

        public string GetGuiUserName()
        {
            return CollectRemotingError(provider => provider.GetGuiUserName());
        }

        public ApplicationTrustLevel ShowAnotherProcessUseAPIWindow(string processImage)
        {
            return CollectRemotingError(provider => provider.ShowAnotherProcessUseAPIWindow(processImage));
        }

        #region GuiProvider Methods

        /// <summary>
        /// The switcher does not answer context, interactivity or ping itself; these three members
        /// throw NotSupportedException, and HasInteractive and HasInteractiveGui query the
        /// registered providers.
        /// </summary>
        public bool MatchesContext(GuiProviderContext context)
        {
            throw new NotSupportedException();
        }

        public bool IsInteractive
        {
            get { throw new NotSupportedException(); }
        }

        public void Ping()
        {
            throw new NotSupportedException();
        }

        #endregion

        #endregion

        /// <summary>
        /// Scans a snapshot and returns true on the first provider that is interactive and matches
        /// the context; a provider that fails with RemotingException counts as neither and is not
        /// unregistered.
        /// </summary>
        public bool HasInteractiveGui(GuiProviderContext context)
        {
            foreach (var guiProvider in _currentGuiProvider.ToList())
            {
                try
                {
                    if (guiProvider.IsInteractive && guiProvider.MatchesContext(context))
                        return true;
                }
                catch (RemotingException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Reads and writes the per-thread field, so setting it affects only calls made later from
        /// the same thread.
        /// </summary>
        public GuiProviderContext CurrentContext
        {
            get { return _currentContext; }
            set { _currentContext = value; }
        }

        /// <summary>
        /// True if any provider reports IsInteractive; a RemotingException counts as not
        /// interactive. Register and unregister call it while holding _guiLockObject.
        /// </summary>
        public bool HasInteractive
        {
            get
            {
                foreach (var guiProvider in _currentGuiProvider)
                {
                    try
                    {
                        if (guiProvider.IsInteractive)
                            return true;
                    }
                    catch (RemotingException)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The list starts with the default provider, so a count of 1 is treated as empty; the
        /// count is not checked for which provider remains.
        /// </summary>
        private bool IsEmpty
        {
            get
            {
                return _currentGuiProvider.Count == 1;
            }
        }

        /// <summary>
        /// Created lazily under its own lock on first access, after which every caller gets the
        /// same instance.
        /// </summary>
        public ExceptionUserNotifyPolicy ExceptionUserNotifyPolicy
        {
            get
            {
                lock (_exceptionUserNotifyPolicySyncLock)
                {
                    if (exceptionUserNotifyPolicy == null)
                    {
                        exceptionUserNotifyPolicy = new ExceptionUserNotifyPolicy();
                    }

                    return exceptionUserNotifyPolicy;
                }
            }
        }

        /// <summary>
        /// Notifies only interactive providers, with no default fallback; a RemotingException is
        /// swallowed without unregistering the provider.
        /// </summary>
        public void NotifyCopyEnqueued()
        {
            foreach (IGuiProvider guiProvider in _currentGuiProvider.ToList())
            {
                try
                {
                    if (guiProvider.IsInteractive)
                    {
                        guiProvider.NotifyCopyEnqueued();
                    }                    
                }
                catch (RemotingException)
                {
                }
            }
        }
    }
}

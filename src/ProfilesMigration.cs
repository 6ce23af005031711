/*
 * Moves profile folders from an older data location into the current one, but only when the
 * current one holds none. A profile folder is any subfolder that holds the synchronization
 * database file. Candidate old locations come from wildcard patterns built on the local
 * application data path, expanded over user folders and searched to a depth limit. The candidate
 * whose database was accessed most recently is chosen. Some disk errors are logged and skipped,
 * and access-denied errors are also collected in Exceptions for the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using iBard24;
using IBardCommon;
using IBardCoreStructure.HighLevelLogic;

namespace IBardService
{
    class ProfilesMigration
    {
        readonly string _userDataDirectory;
        /// <summary>
        /// Tracing goes through a TraceSwitch, so its level is set in the application config. With
        /// the switch off, WriteLineIf writes nothing.
        /// </summary>
        readonly TraceSwitch _traceSwitch = new TraceSwitch("traceMigration", "Traces migration");

        public ProfilesMigration(string userDataDirectory, IApplicationSettings settings)
        {
            // The check rejects null or empty paths before anything else. The settings argument is
            // not stored.
            if (string.IsNullOrEmpty(userDataDirectory))
                throw new ArgumentException("destDirectory");

            _userDataDirectory = userDataDirectory;
            Exceptions = new List<Exception>();
        }

        /// <summary>
        /// Holds only UnauthorizedAccessException instances, which HandleDiskOperationExceptions
        /// adds.
        /// </summary>
        public ICollection<Exception> Exceptions { get; private set;}

        public void Start()
        {
            try
            {
                // The logical operation and indent are undone in finally, so an early return or an
                // exception still leaves the trace state balanced.
                Trace.CorrelationManager.StartLogicalOperation();
                Trace.WriteLineIf(_traceSwitch.TraceInfo, "Now: " + DateTime.Now);
                Trace.WriteLineIf(_traceSwitch.TraceInfo, "Migration start. Current directory: " + _userDataDirectory);
                Trace.Indent();

                var currentApplicationDataDir = new DirectoryInfo(_userDataDirectory);
                // Any subfolder with a synchronization database counts as an existing profile, and
                // one is enough to skip the migration.
                DirectoryInfo[] currentApplicationProfilesDirectory = GetDirectoriesWithProfiles(currentApplicationDataDir);

                // Profiles exist in current directory
                if (currentApplicationProfilesDirectory.Length > 0)
                {
                    Trace.WriteLineIf(_traceSwitch.TraceInfo, "Aborting migration. Current directory not empty.");
                    return;
                }

                var applicationSpecialFolder = Path.Combine(currentApplicationDataDir.Parent.FullName, Path.GetDirectoryName(currentApplicationDataDir.FullName));
                // Returns null when no candidate exists or when none has a profile, since a write
                // time of DateTime.MinValue never beats the starting value.
                DirectoryInfo newestPath = FindNewestPath(applicationSpecialFolder);
                if (newestPath == null)
                {
                    Trace.WriteLineIf(_traceSwitch.TraceInfo, "Aborting migration. newestPath == null");
                    return;
                }

                // IOException from disk work is caught inside the move. Other exception types
                // escape Start after the finally block runs.
                MoveIBardContents(sourceDirectory: newestPath.FullName, destDirectory: currentApplicationDataDir.FullName);
            }
            finally
            {
                Trace.Unindent();
                Trace.WriteLineIf(_traceSwitch.TraceInfo, "Migration done");
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        void LogException(Exception ex)
        {
            Trace.WriteLineIf(_traceSwitch.TraceWarning, ex.GetType() + ex.Message);
        }
        /// <summary>
        /// Looks only one level deep: each direct subfolder is checked for the database file among
        /// its own files. For an empty folder it returns an empty array.
        /// </summary>
        DirectoryInfo[] GetDirectoriesWithProfiles(DirectoryInfo dir)
        {
            var pathsWithProfiles = new List<DirectoryInfo>();
// ReSharper disable once LoopCanBeConvertedToQuery
            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                FileInfo[] subDirFiles = subDir.GetFiles();
                bool pathContainsSynchDat = subDirFiles.Any(fi => fi.Name == FileNames.SynchronizationDatabaseFileName);
                if (pathContainsSynchDat)
                {
                    pathsWithProfiles.Add(subDir);
                }
            }
            return pathsWithProfiles.ToArray();
        }

        void MoveIBardContents(string sourceDirectory, string destDirectory)
        {
            Trace.WriteLineIf(_traceSwitch.TraceInfo, string.Format("Doing migration; source: {0}, dest: {1}", sourceDirectory, destDirectory));
            Trace.Indent();

            var di = new DirectoryInfo(sourceDirectory);
            // Only folders that hold profiles are moved. Other folders in the source stay where
            // they are.
            IEnumerable<string> sourcePathsToBeMoved = GetDirectoriesWithProfiles(di).Select(di1 => di1.FullName);
// ReSharper disable once LoopCanBeConvertedToQuery
            foreach (string profile in sourcePathsToBeMoved)
            {
                // A profile keeps its folder name. For example, source\A becomes dest\A, and it is
                // merged into any folder of that name already there.
                string pathToMove = Path.Combine(destDirectory, Path.GetFileName(profile));
                // A file in use stops the move of its profile, which then keeps its older folder;
                // the other profiles still move.
                try
                {
                    HandleDiskOperationExceptions(
                        () => MoveDirectory(source: profile, destanation: pathToMove));
                }
                catch (IOException ex)
                {
                    LogException(ex);
                }
            }

            // The profiles list file is moved after the folders, even when some of the folder
            // moves failed.
            MoveFile(sourceDirectory, destDirectory, FileNames.ProfilesFileName);

            Trace.Unindent();
        }

        void MoveFile(string sourceDirectory, string destDirectory, string fileName)
        {
            string sourcePath = Path.Combine(sourceDirectory, fileName);
            string destPath = Path.Combine(destDirectory, fileName);

            if (!File.Exists(sourcePath))
            {
                return;
            }

            try
            {                
                HandleDiskOperationExceptions(() =>
                {
                    // Copy with overwrite, then delete, so the destination copy replaces an older
                    // one. If the copy fails, the source is left in place.
                    File.Copy(sourcePath, destPath, true);
                    File.Delete(sourcePath);
                });
            }
            catch (IOException ex)
            {
                LogException(ex);
            }
        }

        void MoveDirectory(string source, string destanation)
        {
            Trace.WriteLineIf(_traceSwitch.TraceInfo, string.Format("Moving directory:{0} to {1} ", source, destanation));
            // Moves by copy-then-delete instead of Directory.Move, so it merges into an existing
            // destination and overwrites files with the same name.
            if (!Directory.Exists(destanation))
            {
                Trace.WriteLineIf(_traceSwitch.TraceVerbose, "Creating directory " + destanation);
                Directory.CreateDirectory(destanation);
            }
            foreach(var file in Directory.GetFiles(source))
            {
                var targetFile = Path.Combine(destanation, Path.GetFileName(file));
                Trace.WriteLineIf(_traceSwitch.TraceInfo, string.Format("Copying file: {0} to {1} ", file, targetFile));
                // A failed copy throws and ends this move. An IOException is then caught in
                // MoveIBardContents, and files already moved stay moved.
                File.Copy(file, targetFile, true);
                try
                {
                    Trace.WriteLineIf(_traceSwitch.TraceVerbose, "Removing file " + file);
                    File.Delete(file);
                }
                catch (UnauthorizedAccessException unauthorizedAccessException)
                {
                    LogException(unauthorizedAccessException);
                }
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                MoveDirectory(directory, Path.Combine(destanation, Path.GetFileName(directory)));
            }

            try
            {
                Trace.WriteLineIf(_traceSwitch.TraceVerbose, "Removing directory " + source);
                // A recursive delete removes whatever is left, such as files whose own delete
                // failed. A failure here is only logged.
                Directory.Delete(source, true);
            }
            catch (UnauthorizedAccessException uae)
            {
                LogException(uae);    
            }
            catch (IOException ioe)
            {
                LogException(ioe);
            }            
        }

        /// <summary>
        /// Picks the candidate with the strictly largest time, so on a tie the first one found is
        /// kept. The folder passed in is skipped.
        /// </summary>
        DirectoryInfo FindNewestPath(string pathToOmmit)
        {
            var agentGenericPaths = new List<string>();
            BuildGenericPaths(agentGenericPaths);
            List<string> paths = SearchInPaths(GetSearchPaths(agentGenericPaths));
            if (paths.Count > 0)
            {
                string newestPath = null;
                DateTime lastestWriteTimeDate = DateTime.MinValue;
                Trace.Indent();
// ReSharper disable once LoopCanBeConvertedToQuery
                foreach (string path in paths)
                {
                    bool isToOmitEqual = Equals(path, pathToOmmit);

                    // An access or not-found error on one candidate is logged, and the loop goes
                    // on to the next.
                    HandleDiskOperationExceptions(
                        () =>
                        {
                            DateTime currentPathUseTime = GetWriteTimeOfIBardFolder(path);
                            Trace.WriteLineIf(_traceSwitch.TraceVerbose, string.Format("path {0} currentPathUseTime = {1}", path, currentPathUseTime));
                            if (lastestWriteTimeDate < currentPathUseTime && !isToOmitEqual)
                            {
                                newestPath = path;
                                lastestWriteTimeDate = currentPathUseTime;
                            }
                        });
                }
                Trace.Unindent();
                Trace.WriteLineIf(_traceSwitch.TraceVerbose, "newestPath = " + newestPath);
                return newestPath == null ? null : new DirectoryInfo(newestPath);
            }
            return null;
        }

        DateTime GetWriteTimeOfIBardFolder(string path)
        {
            DirectoryInfo[] profilesDirs = GetDirectoriesWithProfiles(new DirectoryInfo(path));
            if(!profilesDirs.Any())
            {
                return DateTime.MinValue;
            }

            
            // Of the profile folders' database files, the latest last-access time is returned, not
            // the last write time.
            IEnumerable<string> synchFilePaths = profilesDirs.Select(di => Path.Combine(di.FullName, FileNames.SynchronizationDatabaseFileName));
            synchFilePaths = synchFilePaths.Where(File.Exists);

            return synchFilePaths.Max(filePath => File.GetLastAccessTime(filePath));
        }

        static void BuildGenericPaths(List<string> agentGenericPaths)
        {
            string applicationDataFolderName = "iBard24";
            const int localApplicationDataFolderDepth = 2;

            var localApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Example: C:\Users\X\AppData\Local splits into five segments, and the last two,
            // AppData and Local, make AppData\Local\<app folder>.
            string[] pathSegments = localApplicationDataFolder.Split(Path.DirectorySeparatorChar);
            IEnumerable<string> last2PathSegmetns = pathSegments.Skip(pathSegments.Length - localApplicationDataFolderDepth);

            string userNameInPath = Path.Combine(Path.Combine(last2PathSegmetns.First(), last2PathSegmetns.Last()), applicationDataFolderName);
            // The "?0" segment gives SearchInPaths its depth limit, here 0, so only the named
            // folder itself is checked.
            string wildcardDir = Path.DirectorySeparatorChar + "?0";

            // Gives four patterns. Two have a '*' that GenerateAbsolutePaths expands over every
            // folder under the fixed prefix.
            agentGenericPaths.Add(@"C:\Documents and Settings\*\" + userNameInPath + wildcardDir);
            agentGenericPaths.Add(Path.Combine(localApplicationDataFolder, applicationDataFolderName) + wildcardDir);
            agentGenericPaths.Add(Path.Combine(@"C:\Windows\System32\config\systemprofile\AppData\Local", applicationDataFolderName) + wildcardDir);
            agentGenericPaths.Add(@"C:\Users\*\" + userNameInPath + wildcardDir);
        }

        IEnumerable<string> GetSearchPaths(IEnumerable<string> agentGenericPaths)
        {
            var retList = new List<string>();
            foreach (string path in agentGenericPaths)
            {
                retList.AddRange(GenerateAbsolutePaths(path));
            }
            return retList;
        }

        IEnumerable<string> GenerateAbsolutePaths(string path)
        {
            var retList = new List<string>();
            if (string.IsNullOrEmpty(path))
            {
                return retList;
            }
            // Only a '*' after position 0 is expanded, for example C:\Users\*\rest becomes
            // C:\Users\X\rest for each subfolder X. The result is recursed into so any later '*'
            // is expanded too. A path without one is returned as it is.
            int idx = path.IndexOf('*');
            if (idx > 0)
            {
                string pathToLook = path.Substring(0, idx);
                string rightPathOfThePath = path.Substring(idx + 1);
                var dir = new DirectoryInfo(pathToLook);
                HandleDiskOperationExceptions(() => 
                {
                // ReSharper disable once LoopCanBeConvertedToQuery
                    foreach(var subDir in dir.GetDirectories())
                    {
                        string correctPath = subDir.FullName + rightPathOfThePath;
                        retList.AddRange(GenerateAbsolutePaths(correctPath));
                    }
                });
            }
            else
            {
                retList.Add(path);
            }
            return retList;
        }

        List<string> SearchInPaths(IEnumerable<string> paths)
        {
            var retPaths = new List<string>();
            foreach(string path in paths)
            {
                if(path.Contains('?'))
                {
                    // For ...\<app folder>\?0 the last segment is "?0", so maxDepth is 0. Dropping
                    // maxDepth's length plus 2 characters removes "\?0" and leaves the folder to
                    // search.
                    string maxDepthStr = path.Split(Path.DirectorySeparatorChar).Last().Substring(1);
                    int maxDepth = int.Parse(maxDepthStr);
                    string subPath = path.Substring(0, path.Length - maxDepthStr.Length - 2);
                    retPaths.AddRange(SearchInPath(subPath, maxDepth));
                }
                else if(IsProperApplicationPath(path))
                {
                    retPaths.Add(path);
                }
            }

            return retPaths;
        }
        IEnumerable<string> SearchInPath(string path, int maxDepth)
        {
            var foundPaths = new List<string>();

            // A folder with the right name and present on disk is returned without searching below
            // it. Otherwise the search goes down one level per call until maxDepth reaches 0.
            if(IsProperApplicationPath(path))
            {
                foundPaths.Add(path);
                return foundPaths;
            }
            if(maxDepth == 0)
            {
                return foundPaths;
            }
            
            HandleDiskOperationExceptions(() =>
            {
                var subdirectories = Directory.GetDirectories(path);
                foreach (string subdirectory in subdirectories)
                {
                    foundPaths.AddRange(SearchInPath(subdirectory, maxDepth-1));
                }
            });
           
            return foundPaths;
        }

        static bool IsProperApplicationPath(string path)
        {
            string lastDirectoryName = Path.GetFileName(path);
            // The name must match exactly, with case counted, and the folder must exist.
            bool isProperDirectoryName = (lastDirectoryName == "iBard24");
            return isProperDirectoryName && Directory.Exists(path);
        }

        /// <summary>
        /// Only two exception types are caught: not-found is just logged, and access-denied is
        /// logged and recorded. Any other exception, including IOException, reaches the caller.
        /// </summary>
        private void HandleDiskOperationExceptions(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (DirectoryNotFoundException dnfex)
            {
                LogException(dnfex);
            }
            catch (UnauthorizedAccessException uaex)
            {
                LogException(uaex);
                Exceptions.Add(uaex);
            }
        }
    }
}

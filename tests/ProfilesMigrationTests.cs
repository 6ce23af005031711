/*
 * Tests of ProfilesMigration, which moves profiles from an older data folder, found through
 * XDG_DATA_HOME, into the data folder passed to it. The constructor builds root/home/iBard24
 * holding profile1 (synch.dat and cache/files.db) and profiles.dat, plus an empty
 * root/share/iBard24. Each test runs Migrate and then checks which files moved.
 */
using System;
using System.IO;
using Xunit;

namespace IBardService.Tests
{
    public class ProfilesMigrationTests
    {
        readonly string _olderDataDirectory;
        readonly string _dataDirectory;

        public ProfilesMigrationTests()
        {
            string root = Service.NewDataDirectory();
            _olderDataDirectory = Path.Combine(root, "home", "iBard24");
            _dataDirectory = Path.Combine(root, "share", "iBard24");
            Directory.CreateDirectory(Path.Combine(_olderDataDirectory, "profile1"));
            File.WriteAllText(Path.Combine(_olderDataDirectory, "profile1", "synch.dat"), "synch");
            Directory.CreateDirectory(Path.Combine(_olderDataDirectory, "profile1", "cache"));
            File.WriteAllText(Path.Combine(_olderDataDirectory, "profile1", "cache", "files.db"), "files");
            File.WriteAllText(Path.Combine(_olderDataDirectory, "profiles.dat"), "profiles");
            Directory.CreateDirectory(_dataDirectory);
        }

        void Migrate()
        {
            string xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points XDG_DATA_HOME at root/home, so the older folder is that path plus iBard24.
            // The variable is process-wide, so the finally block puts the old value back.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(_olderDataDirectory));
            try
            {
                // The data folder is passed with a trailing slash.
                new ProfilesMigration(_dataDirectory + "/", null).Start();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgDataHome);
            }
        }

        [Fact]
        public void ProfilesOfTheOlderDataFolderMoveIntoAnEmptyOne()
        {
            Migrate();

            Assert.Equal("synch", File.ReadAllText(Path.Combine(_dataDirectory, "profile1", "synch.dat")));
            Assert.Equal("files", File.ReadAllText(Path.Combine(_dataDirectory, "profile1", "cache", "files.db")));
            Assert.Equal("profiles", File.ReadAllText(Path.Combine(_dataDirectory, "profiles.dat")));
            Assert.False(Directory.Exists(Path.Combine(_olderDataDirectory, "profile1")));
        }

        [Fact]
        public void AProfileFileInUseKeepsItsProfileInTheOlderFolderAndTheRestMoves()
        {
            string synchDat = Path.Combine(_olderDataDirectory, "profile1", "synch.dat");
            // FileShare.None keeps every other open from succeeding, so the migration can neither
            // move nor read this file while it is held.
            using (new FileStream(synchDat, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Migrate();
            }

            // profile1 is expected to stay in the older folder with its file intact, while
            // profiles.dat still moves.
            Assert.Equal("synch", File.ReadAllText(synchDat));
            Assert.Equal("profiles", File.ReadAllText(Path.Combine(_dataDirectory, "profiles.dat")));
        }

        [Fact]
        public void NothingMovesWhenTheDataFolderHoldsAProfile()
        {
            // A profile already in the data folder is expected to stop the whole migration,
            // leaving profile1 and profiles.dat where they were.
            Directory.CreateDirectory(Path.Combine(_dataDirectory, "profile2"));
            File.WriteAllText(Path.Combine(_dataDirectory, "profile2", "synch.dat"), "mine");

            Migrate();

            Assert.True(File.Exists(Path.Combine(_olderDataDirectory, "profile1", "synch.dat")));
            Assert.False(Directory.Exists(Path.Combine(_dataDirectory, "profile1")));
            Assert.False(File.Exists(Path.Combine(_dataDirectory, "profiles.dat")));
        }
    }
}

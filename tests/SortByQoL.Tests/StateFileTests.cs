/*
 * Exercises StateFile against a new BepInEx root for each test. It covers rewriting and reading
 * lines, falling back to the backup when the file is empty, returning no lines for a missing file,
 * and moving a file found in the config folder.
 */
using System;
using System.IO;
using ObriNia;
using Xunit;

namespace SortByQoL.Tests
{
    public class StateFileTests
    {
        /// <summary>
        /// SetRoot changes a global path, so each test gets its own GUID folder. This is safe only
        /// because the assembly turns off parallel test runs.
        /// </summary>
        private static string Root()
        {
            string root = Path.Combine(Path.GetTempPath(), "sbq-" + Guid.NewGuid().ToString("N"));
            BepInEx.Paths.SetRoot(root);
            return root;
        }

        [Fact]
        public void SavedLinesAreReadBackAndAnEmptyFileFallsBackToItsBackup()
        {
            Root();
            string path = StateFile.PathOf("SortByQoL", "state.txt");
            StateFile.Rewrite(path, new[] { "a", "b" });
            // The second rewrite leaves {"a", "b"} in the .bak that the read below falls back to.
            StateFile.Rewrite(path, new[] { "c" });
            Assert.Equal(new[] { "c" }, StateFile.ReadLines(path));
            // A file emptied by a crash reads the previous version kept in the .bak.
            File.WriteAllText(path, "");
            Assert.Equal(new[] { "a", "b" }, StateFile.ReadLines(path));
        }

        [Fact]
        public void AMissingFileStartsEmpty()
        {
            Root();
            Assert.Empty(StateFile.ReadLines(StateFile.PathOf("SortByQoL", "none.txt")));
        }

        [Fact]
        public void AFileLeftInTheConfigFolderIsMovedToTheModsFolder()
        {
            Root();
            File.WriteAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "old.txt"), new[] { "kept" });
            string path = StateFile.PathOf("SortByQoL", "old.txt");
            Assert.Equal(new[] { "kept" }, StateFile.ReadLines(path));
            // The old copy is left in the config folder under a ".moved" suffix.
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "old.txt.moved")));
        }
    }
}

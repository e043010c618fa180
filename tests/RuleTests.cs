/*
 * Calls SyncQueue, SyncItem and FilesystemUtils directly, without starting the program. Queue and
 * event results are compared through ToString, which gives "action path" or "rename old -> new".
 * The rename test syncs between real temp folders and removes them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SpiderSync.Tests
{
    /// <summary>
    /// The rules the jobs rest on: queue merging, event mapping, the rename fallback and the path
    /// helpers.
    /// </summary>
    public class RuleTests
    {
        static SyncItem Rename(string oldName, string newName)
        {
            // RenamedEventArgs takes the new name before the old one; "/w" only fills the watched
            // directory.
            return SyncItem.FromFilesystemEvent(new RenamedEventArgs(WatcherChangeTypes.Renamed, "/w", newName, oldName));
        }

        static List<string> Pending(SyncQueue queue)
        {
            return queue.ConvertAll(item => item.ToString());
        }

        [Fact]
        public void QueueMergesPendingChanges()
        {
            var queue = new SyncQueue();
            queue.Add(new SyncItem(SyncAction.copy, "a"));
            queue.Add(new SyncItem(SyncAction.copy, "b"));
            queue.Add(new SyncItem(SyncAction.copy, "a"));
            // A second copy of a drops the pending one and appends, so [copy a, copy b] plus copy
            // a becomes [copy b, copy a].
            Assert.Equal(new[] { "copy b", "copy a" }, Pending(queue));

            // A delete drops pending changes of its path.
            queue.Add(new SyncItem(SyncAction.delete, "b"));
            // [copy b, copy a] plus delete b drops copy b, giving [copy a, delete b].
            Assert.Equal(new[] { "copy a", "delete b" }, Pending(queue));

            // A rename drops a pending copy of its old name.
            queue.Add(Rename("a", "c"));
            Assert.Equal(new[] { "delete b", "rename a -> c" }, Pending(queue));

            // The backward scan stops at the rename.
            queue.Add(new SyncItem(SyncAction.delete, "b"));
            Assert.Equal(new[] { "delete b", "rename a -> c", "delete b" }, Pending(queue));

            // A resync clears the queue.
            queue.Add(new SyncItem(SyncAction.resync));
            // A resync has an empty path, so its text keeps the trailing space.
            Assert.Equal(new[] { "resync " }, Pending(queue));
            Assert.Equal(SyncAction.resync, queue.Top().action);
            // Top removes and returns the first item, and on an empty queue it returns null.
            Assert.Null(queue.Top());
        }

        [Fact]
        public void FilesystemEventsMapToActions()
        {
            Assert.Equal("copy d/a", SyncItem.FromFilesystemEvent(new FileSystemEventArgs(WatcherChangeTypes.Created, "/w", "d/a")).ToString());
            Assert.Equal("copy a", SyncItem.FromFilesystemEvent(new FileSystemEventArgs(WatcherChangeTypes.Changed, "/w", "a")).ToString());
            Assert.Equal("delete a", SyncItem.FromFilesystemEvent(new FileSystemEventArgs(WatcherChangeTypes.Deleted, "/w", "a")).ToString());
            Assert.Equal("rename a -> b", Rename("a", "b").ToString());
            // Arguments that are not filesystem event arguments are rejected.
            Assert.Throws<ArgumentException>(() => SyncItem.FromFilesystemEvent(EventArgs.Empty));
        }

        [Fact]
        public void RenameCopiesNewNameWhenOldOneIsMissing()
        {
            var root = Directory.CreateTempSubdirectory("spidersync").FullName;
            try
            {
                var source = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
                var destination = Directory.CreateDirectory(Path.Combine(root, "dst")).FullName;
                File.WriteAllText(Path.Combine(source, "new.txt"), "new");

                // dst has no old.txt, so the rename falls back to copying new.txt from the source.
                Rename("old.txt", "new.txt").DoSync(source, destination, 0);
                Assert.Equal("new", File.ReadAllText(Path.Combine(destination, "new.txt")));

                Rename("new.txt", "moved.txt").DoSync(source, destination, 0);
                // The source has no moved.txt, so its presence, alone in dst, shows that new.txt
                // was renamed within the destination.
                Assert.Equal(new[] { Path.Combine(destination, "moved.txt") }, Directory.GetFiles(destination));
            }
            finally
            {
                Directory.Delete(root, recursive: true);
            }
        }

        [Theory]
        [InlineData("sub/a.tmp", true)]
        [InlineData("data1.txt", true)]
        [InlineData("a.txt", false)]
        public void WildcardsMatchAnywhereInThePath(string path, bool excluded)
        {
            // "data?" matches data1.txt and "*.tmp" matches inside sub, so a pattern can match
            // part of the path.
            Assert.Equal(excluded, FilesystemUtils.IsMatchWildcards(new List<string> { "*.tmp", "data?" }, path));
        }

        [Fact]
        public void ClosestExistingParentSkipsMissingFolders()
        {
            var temp = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            // Neither missing nor deeper exists, so the result is the temp folder, without a
            // trailing separator.
            Assert.Equal(temp, FilesystemUtils.GetClosestExistingParentPath(Path.Combine(temp, "missing", "deeper") + Path.DirectorySeparatorChar));
            // A relative path with no existing part gives null.
            Assert.Null(FilesystemUtils.GetClosestExistingParentPath(Path.Combine("missing", "deeper")));
        }

        [Theory]
        [InlineData("dst/sub/a", "dst", "sub/a")]
        [InlineData("dst", "dst", "")]
        [InlineData("other/a", "dst", null)]
        public void RelativePathIsBelowRoot(string path, string root, string expected)
        {
            // The root itself gives an empty string, and a path outside the root gives null.
            Assert.Equal(expected, FilesystemUtils.GetRelativePath(path, root));
        }
    }
}

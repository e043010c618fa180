/*
 * Runs the built program end to end through ProgramRun and checks what it leaves in the temp dst
 * folder and prints to its output. Each test gets its own temp folder and process, which disposing
 * stops, so tests share no state. Tests that expect an exit call WaitForExit. Tests that expect a
 * running program poll with ProgramRun.WaitFor until dst reaches the expected state, and then
 * assert on the rest. The lock test alone calls FilesystemUtils directly.
 */
using System.IO;
using Xunit;

namespace SpiderSync.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, each through the started program but the lock check.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void HelpPrintsUsageWithVersion()
        {
            // The version text is built from the assembly that defines SyncQueue, so the check
            // follows that assembly's version.
            using var run = new ProgramRun();
            run.Start("/?");
            run.WaitForExit();

            Assert.Contains("SpiderSync version " + typeof(SyncQueue).Assembly.GetName().Version, run.Output);
            Assert.Contains("Usage:", run.Output);
        }

        /// <summary>
        /// args is params, so the last row starts the program with no arguments at all; only the /x
        /// row expects the usage text as well.
        /// </summary>
        [Theory]
        [InlineData("Invalid command line argument: /x", true, "/x", "src", "dst")]
        [InlineData("No destination directory specified.", false, "src")]
        [InlineData("No source directory specified.", false)]
        public void ArgumentErrorsPrintTheirMessageAndCopyNothing(string message, bool showsHelp, params string[] args)
        {
            using var run = new ProgramRun();
            // A source file exists, so an empty dst shows that nothing was copied, not that there
            // was nothing to copy.
            File.WriteAllText(run["src/a.txt"], "a");
            run.Start(args);
            run.WaitForExit();

            Assert.Contains(message, run.Output);
            Assert.Equal(showsHelp, run.Output.Contains("Usage:"));
            // ProgramRun created dst empty, so any entry here would have come from the program.
            Assert.Empty(Directory.GetFileSystemEntries(run["dst"]));
        }

        [Fact]
        public void InitialSyncCopiesTreeWithoutExcludedFiles()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(run["src/sub"]);
            Directory.CreateDirectory(run["src/empty"]);
            File.WriteAllText(run["src/sub/one.txt"], "one");
            File.WriteAllText(run["src/skip.tmp"], "skip");
            run.Start("/d", "100", "/exclude", "*.tmp", "src", "dst");

            // The program keeps running, so the test polls for the copied file instead of waiting
            // for an exit; the empty folder and the excluded file are checked only after that copy
            // was seen.
            ProgramRun.WaitFor(() => File.Exists(run["dst/sub/one.txt"]));
            Assert.Equal("one", File.ReadAllText(run["dst/sub/one.txt"]));
            Assert.True(Directory.Exists(run["dst/empty"]));
            Assert.False(File.Exists(run["dst/skip.tmp"]));
        }

        [Fact]
        public void LiveMirroringAppliesCreateChangeRenameAndDelete()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(run["src/sub"]);
            Directory.CreateDirectory(run["dst/sub"]);
            File.WriteAllText(run["src/old.txt"], "old");
            run.Start("/d", "100", "/s", "src", "dst");

            // The write is repeated between polls, so a write made before the program started
            // watching is followed by one it can see.
            ProgramRun.WaitFor(() => File.Exists(run["dst/sub/a.txt"]), () => File.WriteAllText(run["src/sub/a.txt"], "a"));
            File.AppendAllText(run["src/sub/a.txt"], "b");
            // The content "ab" shows that a change is copied again, not just the first creation.
            ProgramRun.WaitFor(() => File.ReadAllText(run["dst/sub/a.txt"]) == "ab");
            File.Move(run["src/sub/a.txt"], run["src/sub/b.txt"]);
            // Both conditions must hold, so a copy under the new name that leaves a.txt behind
            // does not pass.
            ProgramRun.WaitFor(() => File.Exists(run["dst/sub/b.txt"]) && !File.Exists(run["dst/sub/a.txt"]));
            Directory.Delete(run["src/sub"], recursive: true);
            // Deleting the source folder recursively must remove the whole mirrored folder.
            ProgramRun.WaitFor(() => !Directory.Exists(run["dst/sub"]));
            // /s skipped the initial sync.
            Assert.False(File.Exists(run["dst/old.txt"]));
        }

        [Fact]
        public void ExcludedPathsStayOutOfLiveMirroring()
        {
            using var run = new ProgramRun();
            // The two /exclude options both apply; "cache?" covers cache1 through its
            // single-character wildcard.
            run.Start("/d", "100", "/s", "/exclude", "*.tmp", "/exclude", "cache?", "src", "dst");

            ProgramRun.WaitFor(() => File.Exists(run["dst/a.txt"]) && File.Exists(run["dst/a_tmp.txt"]), () =>
            {
                File.WriteAllText(run["src/a.tmp"], "tmp");
                Directory.CreateDirectory(run["src/cache1"]);
                File.WriteAllText(run["src/a.txt"], "a");
                // The dot in *.tmp is literal.
                File.WriteAllText(run["src/a_tmp.txt"], "a");
            });
            // Excluded paths are checked only after both included files have arrived.
            Assert.False(File.Exists(run["dst/a.tmp"]));
            Assert.False(Directory.Exists(run["dst/cache1"]));
        }

        [Fact]
        public void RecoveryMirrorsClosestExistingAncestor()
        {
            using var run = new ProgramRun();
            Directory.CreateDirectory(run["src/sub"]);
            File.WriteAllText(run["src/sub/two.txt"], "two");
            // Without /s the initial sync copies sub/two.txt first; the destination folder is then
            // deleted behind the program's back.
            run.Start("/v", "/d", "100", "src", "dst");
            ProgramRun.WaitFor(() => File.Exists(run["dst/sub/two.txt"]));

            Directory.Delete(run["dst/sub"], recursive: true);
            // Rewriting the source file forces a copy into a destination folder that no longer
            // exists, and the file must still arrive with the new content.
            ProgramRun.WaitFor(() => File.Exists(run["dst/sub/two.txt"]), () => File.WriteAllText(run["src/sub/two.txt"], "more"));
            Assert.Equal("more", File.ReadAllText(run["dst/sub/two.txt"]));
        }

        [Theory]
        [InlineData(unchecked((int)0x80070020), true)]
        [InlineData(unchecked((int)0x80070021), true)]
        [InlineData(11, false)]
        public void LockedFileIsTheWin32SharingOrLockViolation(int hresult, bool locked)
        {
            // The IOException constructor stores the given value as HResult, which is what
            // IsFileLockedException is handed.
            Assert.Equal(locked, FilesystemUtils.IsFileLockedException(new IOException("locked", hresult)));
        }

        [Theory]
        [InlineData(true, "SYNC: copy a.txt")]
        [InlineData(false, "Syncing... ")]
        public void OutputShowsChangesOrSpinner(bool verbose, string expected)
        {
            using var run = new ProgramRun();
            // Both runs use /s, so the only sync is the one the test triggers.
            run.Start(verbose ? new[] { "/v", "/s", "/d", "100", "src", "dst" } : new[] { "/s", "/d", "100", "src", "dst" });

            ProgramRun.WaitFor(() => File.Exists(run["dst/a.txt"]), () => File.WriteAllText(run["src/a.txt"], "a"));
            // The output is read as a stream, so the test polls until both strings have appeared.
            ProgramRun.WaitFor(() => run.Output.Contains(expected) && run.Output.Contains("Idle..."));
            // Only the verbose run may print SYNC: lines.
            Assert.Equal(verbose, run.Output.Contains("SYNC:"));
        }
    }
}

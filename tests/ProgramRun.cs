/*
 * Starts SpiderSync.dll through dotnet in a new temp folder that holds empty src and dst folders.
 * Standard output and standard error are read by two background tasks into one shared buffer.
 * Tests read that buffer at any time through Output. Call Start once, then WaitForExit or poll
 * with WaitFor. Dispose kills the process tree and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SpiderSync.Tests
{
    /// <summary>
    /// Starts the built program as a user does, in a fresh temp folder holding src/ and dst/, with
    /// the repo's stubs/ first on PATH; disposing kills the process tree.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        readonly Process _process = new Process();
        readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// Completes when both output streams reach their end; set by Start.
        /// </summary>
        Task _reading;

        /// <summary>
        /// The property initializer runs before the constructor body, so Folder already exists when
        /// src and dst are created inside it.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("spidersync").FullName;

        public ProgramRun()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "src"));
            Directory.CreateDirectory(Path.Combine(Folder, "dst"));
        }

        public string Output
        {
            // The collector tasks append concurrently, so reads take the same lock.
            get { lock (_output) return _output.ToString(); }
        }

        public string this[string relativePath]
        {
            get { return Path.Combine(Folder, relativePath); }
        }

        public void Start(params string[] args)
        {
            var repo = AppContext.BaseDirectory;
            // Walks up from the test output folder until one holds stubs/robocopy; if none does,
            // GetDirectoryName reaches null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(repo, "stubs", "robocopy")))
                repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));

            var info = _process.StartInfo;
            info.FileName = "dotnet";
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SpiderSync.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            info.WorkingDirectory = Folder;
            // ":" is the Unix PATH separator; putting stubs first makes its robocopy win over any
            // other on PATH.
            info.Environment["PATH"] = Path.Combine(repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            _process.Start();
            // Read as it comes: the spinner and "Idle..." end no line.
            _reading = Task.WhenAll(Task.Run(() => Collect(_process.StandardOutput)), Task.Run(() => Collect(_process.StandardError)));
        }

        public void WaitForExit()
        {
            Assert.True(_process.WaitForExit(10000), "the program did not exit");
            // Waiting on the readers makes all output collected before the caller inspects it.
            _reading.Wait();
        }

        /// <summary>
        /// Polls the condition for about 10 s, calling poke between tries.
        /// </summary>
        public static void WaitFor(Func<bool> condition, Action poke = null)
        {
            // The condition is tested first, so a condition that already holds returns at once
            // without calling poke; otherwise poke runs about every 200 ms until the 10 s check
            // fails.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                poke?.Invoke();
                Thread.Sleep(200);
            }
        }

        void Collect(StreamReader reader)
        {
            var buffer = new char[4096];
            int count;
            // Read returns 0 only at the end of the stream, which ends the loop.
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                lock (_output) _output.Append(buffer, 0, count);
        }

        public void Dispose()
        {
            // Killing the whole tree also stops any child processes the program started.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
            // The folder is deleted only after the process has exited.
            Directory.Delete(Folder, recursive: true);
        }
    }
}

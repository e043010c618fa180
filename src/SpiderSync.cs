using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace SpiderSync
{
    /// <summary>
    /// Mirrors SourceDir to DestinationDir: watcher events go into the queue, and a background
    /// thread applies them after Delay.
    /// </summary>
    class SpiderSync : IDisposable
    {

        // Holds events in queue. This class handle multiple events, reduce unnecessary actions, and applies event to destination
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher();
        private readonly SyncQueue _queue = new SyncQueue();    

        private Thread _syncThread;

        /// <summary>
        /// This field will contains wildcard-matchable, excluded patterns. 
        /// If in this list eg. *.tmp, pattern, then all file changes in source folder will be passed
        /// when it's path will match the *.tmp
        /// </summary>
        public static List<string> excludePatterns {get;set;}

        // parameters
        private string _sourceDir;
        private string _destinationDir;
        private int _delay = 1000;
        private int _retries = 10;
        private bool _verbose;
        private bool _skipInitialSync;

        public SpiderSync ()
        {
            // Created here but started in Run, after the optional initial sync.
            _syncThread = new Thread(SyncThread);
        }

        ~SpiderSync()
        {
            Dispose();
        }

        public string SourceDir
        {
            get { return _sourceDir; }
            set { _sourceDir = value; }
        }

        public string DestinationDir
        {
            get { return _destinationDir; }
            set { _destinationDir = value; }
        }

        public int Delay
        {
            get { return _delay; }
            set { _delay = value; }
        }

        public int Retries
        {
            get { return _retries; }
            set { _retries = value; }
        }

        public bool Verbose
        {
            get { return _verbose; }
            set { _verbose = value; }
        }

        public bool SkipInitialSync
        {
            get { return _skipInitialSync; }
            set { _skipInitialSync = value; }
        }

        public void Run()
        {
            CheckProperties();
           
            Output.Write("SpiderSync started: " + SourceDir + " -> " + DestinationDir, MessageType.message);

            // The initial sync runs before the watcher starts, so changes made during it are not
            // queued.
            if (!SkipInitialSync) DoReSync();
            
            _syncThread.Start();
            // Handlers attach before EnableRaisingEvents turns the watcher on, so no early event
            // is missed by the queue.
            InitializeWatcher();


           _watcher.EnableRaisingEvents = true;
        }

        private void CheckProperties()
        {
            if (SourceDir == null)
                throw new Exception("No source directory specified.");

            if (DestinationDir == null)
                throw new Exception("No destination directory specified.");

            if (!FilesystemUtils.PathExists(SourceDir))
                throw new Exception("Source directory '" + SourceDir + "' does not exists.");

            if (!FilesystemUtils.PathExists(DestinationDir))
                throw new Exception("Destination directory '" + DestinationDir + "' does not exists.");

            if (!FilesystemUtils.IsDir(SourceDir))
                throw new Exception("Source directory '" + SourceDir + "' is not a directory.");

            if (!FilesystemUtils.IsDir(DestinationDir))
                throw new Exception("Destination directory '" + DestinationDir + "' is not a directory.");
        }

        // FileSystemWatcher setup
        // Initialize source folder watcher, which pushes events into the queue
        private void InitializeWatcher()
        {
            
            _watcher.IncludeSubdirectories = true;
            // A larger buffer lowers the risk of overflow when many changes arrive at once.
            _watcher.InternalBufferSize = 65534;
            _watcher.Path = SourceDir;
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            _watcher.Created += ChangeHandler;
            _watcher.Changed += ChangeHandler;
            _watcher.Deleted += ChangeHandler;
            _watcher.Renamed += ChangeHandler;
        }

        private void ChangeHandler(Object source, Object eventArgs)
        {   // if we need to exclude file, nothing happen
            // Excluded paths never reach the queue.
            if (!IsEventPathExcluded(eventArgs))    
            {

                lock (_queue)
                {
                    // exclusively locking queue to prevent inconsistency
                    _queue.Add(SyncItem.FromFilesystemEvent(eventArgs));
                    // Pulse wakes the sync thread only if it is already waiting; an event arriving
                    // while it drains is still picked up by the drain loop.
                    Monitor.Pulse(_queue);
                }
            }
           
        }

        // condition to apply pattern
        // change apply if:
        // - there is wildcard applyied to event by COMMAND-LINE parameters
        // - and wildcard excludes element path (relative to source folder path which all of wildcards are matched)
        private bool IsEventPathExcluded(object eventArgs)
        {
            var path = "";
            // Test for renamed event
            var renamedEventArgs = eventArgs as RenamedEventArgs;

            if (renamedEventArgs != null)
            {
                // For renames only the new name is tested against the patterns.
                path = renamedEventArgs.Name;
            } 
            else
            {
                // Test if file system event args are not null
                var fileSysEventArgs = eventArgs as FileSystemEventArgs;
                if (fileSysEventArgs != null)
                {
                    path = fileSysEventArgs.Name;
                }
            }
            // path == "" excludes sync the root directory
            return (path != "") && excludePatterns != null && excludePatterns.Count > 0 && FilesystemUtils.IsMatchWildcards(excludePatterns, path);
        }

        public void DoReSync()
        {
            Output.Write("Synchronizing folders...");
            FilesystemUtils.SyncDirectories(SourceDir, DestinationDir, false, Retries);
            Output.Write("Folder synchronization done", MessageType.info);
        }


        /// <summary>
        /// Waits for a pulse, then drains the queue item by item; a failing item is reported and
        /// the loop moves on.
        /// </summary>
        private void SyncThread()
        {
            SyncItem item;
            int waitTime;

            while (true)
            {
                Output.ShowIdle();

                //lock sync queue
                lock (_queue)
                {
                    // wait for changed to queue
                    // Wait releases the lock until ChangeHandler pulses; a change queued while the
                    // loop drained is taken without waiting.
                    if (_queue.Count == 0)
                        Monitor.Wait(_queue);
                }

                while (null != (item = _queue.Top()))
                {
                    try
                    {
                        // wait minimal time after change (e.g. tmp file written multiple times)
                        waitTime = (int)(DateTime.Now - item.date).TotalMilliseconds;
                        if (waitTime <= _delay)
                            Thread.Sleep(_delay - waitTime);   

                        // show queued item or indicator
                        if (Verbose)
                            Output.Write("SYNC: " + item);
                        else
                            Output.PulseIndicator();

                        // change operation to destination
                        performSync(item, _retries);
                    }
                    catch (Exception e)
                    {
                        Output.Write("Sync failed when tried to " + item + " , because" + e.Message, MessageType.warning);
                    }
                }

            }
        }

        /// <summary>
        /// Retries through recursion on lock errors, sleeping Delay each time, up to the given
        /// count.
        /// </summary>
        private void performSync(SyncItem item, int retries)
        {
            try
            {
                item.DoSync(SourceDir, DestinationDir, retries);
            }
            catch (DirectoryNotFoundException)
            {
                var destinationPath = item.GetDestinationPath(DestinationDir);
                if (!FilesystemUtils.PathExists(destinationPath))
                {
                    // this indicates that we wanted to sync deleted location e.g. subfolders were deleted before use
                    FixMissingDestination(destinationPath);
                    // Moves the cursor up to undo the extra line that robocopy output leaves after
                    // the indicator.
                    Console.SetCursorPosition(0, Console.CursorTop - 1);    // remove newline from indicator after error
                }
                else
                {
                    throw;  // something unexpected happened, rethrow exception
                }
            }
            catch (IOException e)
            {
                // recursively retry on file lock
                if (FilesystemUtils.IsFileLockedException(e) && retries-- > 0)
                {
                    Thread.Sleep(_delay);
                    performSync(item, retries);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Paths outside DestinationDir are left alone since GetRelativePath gives null for them.
        /// </summary>
        private void FixMissingDestination(string destinationPath)
        {
            destinationPath = FilesystemUtils.GetClosestExistingParentPath(destinationPath);
            var relativePath = FilesystemUtils.GetRelativePath(destinationPath, DestinationDir);
            if (relativePath != null)
            {   // if destinationPath under destination root...
                var sourcePath = Path.Combine(SourceDir, relativePath);
                // Uses /MIR here, so extras under that ancestor are deleted.
                FilesystemUtils.SyncDirectories(sourcePath, destinationPath, true, Retries);
            }
        }

        public void Dispose()
        {
            _watcher.Dispose();
            _syncThread.Abort();
        }
    }
}

/*
 * Describes one pending change by its action and paths relative to the watched source root, and
 * applies it to the destination tree. FromFilesystemEvent maps watcher events to items, and DoSync
 * performs the matching copy, delete, rename or full resync. Equality ignores date so SyncQueue
 * can drop duplicates of the same change, while the sync thread reads date to delay work after a
 * burst of changes.
 */
using System;
using System.IO;

namespace SpiderSync
{
    enum SyncAction
    {
        copy,
        delete,
        rename,
        resync
    }
    class SyncItem
    {
        public SyncAction action { get; set; }
        public string path { get; set; }
        public string newPath { get; set; }
        /// <summary>
        /// Set to DateTime.Now at construction; the sync thread waits until the configured delay
        /// has passed since this moment.
        /// </summary>
        public DateTime date { get; set; }

        /// <summary>
        /// Serves copy, delete and resync; rename is refused because it needs a second path.
        /// </summary>
        public SyncItem(SyncAction action, string path)
        {
            if (action == SyncAction.rename)
                throw new ArgumentException("Rename syncitems needs new path");

            this.action = action;
            this.path = path;
            this.date = DateTime.Now;
        }

        /// <summary>
        /// Leaves path null, which makes GetDestinationPath return the destination root.
        /// </summary>
        public SyncItem(SyncAction action)
        {
            if (action != SyncAction.resync)
                throw new ArgumentException(action + " syncItems needs at least one path");

            this.action = action;
            this.date = DateTime.Now;
        }

        private SyncItem(SyncAction action, string path, string newPath)
        {
            if (action != SyncAction.rename)
                throw new ArgumentException("Only actions with rename action needs newPath argument");

            this.action = action;
            this.path = path;
            this.newPath = newPath;
            this.date = DateTime.Now;
        }

        public static SyncItem FromFilesystemEvent(object evt)
        {
            var renamedEvent = evt as RenamedEventArgs;
            if (renamedEvent != null)
                return new SyncItem(SyncAction.rename, renamedEvent.OldName, renamedEvent.Name);

            var fileSystemEvent = evt as FileSystemEventArgs;
            if (fileSystemEvent == null) throw new ArgumentException("Invalid filsystem change argument received");

            return new SyncItem(GetActionFromFilesystemEvent(fileSystemEvent), fileSystemEvent.Name);
        }

        /// <summary>
        /// Items are equal when action and both paths are the same.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as SyncItem;
            if (item == null) return false;
            else return action == item.action && path == item.path && newPath == item.newPath;
        }

        public override int GetHashCode()
        {
            // Uses the same fields as Equals, so equal items share a hash.
            int hash = (int)action;
            if (path != null)
                hash ^= path.GetHashCode();
            if (newPath != null)
                hash ^= newPath.GetHashCode();
            return hash;
        }

        public static bool operator ==(SyncItem a, SyncItem b)
        {
            if (Object.ReferenceEquals(a, b))
                return true;
            // Casting to object keeps these null checks from calling this operator again.
            if ((object)a == null || (object)b == null)
                return false;

            return a.Equals(b);
        }

        public static bool operator !=(SyncItem a, SyncItem b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            var str = "" + action + " " + path;
            if (action == SyncAction.rename)
                str += " -> " + newPath;
            return str;
        }

        public void DoSync(string sourceRoot, string destinationRoot, int retries)
        {
            var destination = GetDestinationPath(destinationRoot);
            switch (action)
            {
                case SyncAction.copy:
                    var source = Path.Combine(sourceRoot, path);
                    FilesystemUtils.Copy(source, destination);
                    break;

                case SyncAction.delete:
                    FilesystemUtils.Delete(destination);
                    break;

                case SyncAction.rename:
                    // The old name is looked up in the destination, because in the source it has
                    // already been renamed.
                    source = Path.Combine(destinationRoot, path);
                    if (FilesystemUtils.PathExists(source))
                    {
                        FilesystemUtils.Rename(source, destination);
                    }
                    else
                    {   // if old name filepath does not exist, we need to copy new to destination
                        // (because copy operation we add copy operation
                        source = Path.Combine(sourceRoot, newPath);
                        FilesystemUtils.Copy(source, destination);
                    }
                    break;

                case SyncAction.resync:
                    // Runs robocopy without /MIR, so files that exist only in the destination are
                    // kept.
                    FilesystemUtils.SyncDirectories(sourceRoot, destinationRoot, false, retries);
                    break;
            }
        }

        public string GetDestinationPath(string destinationRoot)
        {
            // A rename targets its new name. Example: a\x.txt renamed to a\y.txt under D:\dst
            // yields D:\dst\a\y.txt.
            if (path != null)
                return Path.Combine(destinationRoot, action == SyncAction.rename ? newPath : path);
            else
                return destinationRoot;
        }

        protected static SyncAction GetActionFromFilesystemEvent(FileSystemEventArgs evt)
        {
            switch (evt.ChangeType)
            {
                // Both creation and modification copy the whole file again.
                case WatcherChangeTypes.Created:
                case WatcherChangeTypes.Changed:
                    return SyncAction.copy;
                case WatcherChangeTypes.Deleted:
                    return SyncAction.delete;
                case WatcherChangeTypes.Renamed:
                    return SyncAction.rename;
                default:
                    throw new NotSupportedException("Received not supported filesystem change type");
            }
        }
    }
}

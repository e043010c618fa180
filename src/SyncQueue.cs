/*
 * A list of pending SyncItems that merges redundant changes as they are added and hands them out
 * oldest first through Top. Each operation locks the list itself, the same monitor SpiderSync
 * locks, which works because .NET monitors are reentrant.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SpiderSync {
    class SyncQueue : List<SyncItem> {
        public new void Add (SyncItem item) {
            lock (this) {
                // A full resync supersedes everything pending, so the queue is emptied before it
                // is added.
                if (item.action == SyncAction.resync) {
                    Clear ();
                } else if (item.action == SyncAction.delete) {
                    RemoveWithPath (item.path);
                } else if (item.action == SyncAction.rename) {
                    // A pending copy of the old name is dropped, since the rename copies the new
                    // name itself when the old one is missing.
                    RemoveEquals (new SyncItem (SyncAction.copy, item.path));
                } else {
                    RemoveEquals (item);
                }

                base.Add (item);
            }
        }

        public void AddFromFilesystemEvent (object fileSystemEventArgs) {
            Add (SyncItem.FromFilesystemEvent (fileSystemEventArgs));
        }

        public SyncItem Top () {
            lock (this) {
                return deQueue ();
            }
        }

        public SyncQueue () { }

        private SyncItem deQueue () {
            SyncItem result;
            if (Count > 0) {
                result = base[0];
                RemoveAt (0);
            } else {
                result = null;
            }
            return result;
        }

        protected void RemoveEquals (SyncItem itemToRemove) {
            lock (this) {
                // Scans from the newest item back and stops at the first rename, so nothing queued
                // before a rename is removed and paths stay in order across it.
                for (int i = Count - 1; i >= 0 && base[i].action != SyncAction.rename; i--) {
                    if (base[i] == itemToRemove)
                        RemoveAt (i);
                }
            }
        }

        protected void RemoveWithPath (string pathToRemove) {
            lock (this) {
                for (int i = Count - 1; i >= 0 && base[i].action != SyncAction.rename; i--) {
                    if (base[i].path == pathToRemove)
                        RemoveAt (i);
                }
            }
        }
    }
}

/*
 * Static file-system helpers used by the sync code: existence and directory checks, single-path
 * copy, delete and rename that do nothing when the source is missing, walking up to the nearest
 * existing parent, and whole-tree sync that starts robocopy and waits for it.
 * Program.parseCommandLine fills the static exclusion list. SyncDirectories passes those patterns
 * to robocopy as /XF switches, and IsMatchWildcards turns patterns into one regex for filtering
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace SpiderSync
{
    static class FilesystemUtils
    {
        /// <summary>
        /// SyncDirectories reads this without a null check, so it must be assigned, even as an
        /// empty list, before any sync runs.
        /// </summary>
        public static List<string> excludePatterns { get; set; }

        public static bool PathExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        public static bool IsDir(string path)
        {
            // File.GetAttributes throws for a missing path, so callers check PathExists first.
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }

        public static void Copy(string source, string destination)
        {
            if (PathExists(source))
            {
                // A directory source only creates the destination directory; its contents are not
                // copied here.
                if (IsDir(source))
                    Directory.CreateDirectory(destination);
                else
                    File.Copy(source, destination, overwrite: true);
            }
        }

        public static void Delete(string path)
        {
            if (PathExists(path))
            {
                if (IsDir(path))
                    Directory.Delete(path, recursive: true);
                else
                    File.Delete(path);
            }
        }

        public static void Rename(string source, string destination)
        {
            if (PathExists(source))
            {
                if (IsDir(source))
                    Directory.Move(source, destination);
                else
                    File.Move(source, destination);
            }
        }

        public static string GetClosestExistingParentPath(string path)
        {
            // Trailing separators are trimmed so the first GetDirectoryName step reaches the real
            // parent, and the path itself is never returned. Example: with only C:\a existing,
            // C:\a\b\c\ goes to C:\a\b, then to C:\a, which is returned; null comes back when no
            // ancestor exists.
            var currentPath = path.TrimEnd(Path.DirectorySeparatorChar);
            do
            {
                currentPath = Path.GetDirectoryName(currentPath);
            } while (currentPath != null && currentPath.Length > 0 && !PathExists(currentPath));

            if (currentPath != null && currentPath.Length > 0)
                return currentPath;
            else
                return null;
        }

        public static bool IsFileLockedException(IOException e)
        {
            // The low 16 bits of the HRESULT hold the Win32 error code; 32 and 33 are the codes
            // treated as a locked file.
            var errorCode = Marshal.GetHRForException(e) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33;
        }

        public static string GetRelativePath(string path, string root)
        {
            // Assumes path continues with a separator right after root; the +1 skips it, and a path
            // equal to root gives the empty relative path.
            if (path.StartsWith(root))
                return path == root ? "" : path.Substring(root.Length + 1);
            return null;
        }

        public static void SyncDirectories(string source, string destination, bool delete, int retries)
        {
            if (!PathExists(source))
                throw new DirectoryNotFoundException("Source directory not found: " + source);

            Process pro = new Process();
            pro.StartInfo.FileName = "robocopy";
            // When delete is set, /MIR mirrors the tree and removes extra destination files;
            // otherwise /E copies subdirectories without deleting. /W:1 waits one second between
            // robocopy's own retries, and the remaining switches suppress its file, directory,
            // header, summary, size, class and progress output.
            string argumentString = QuoteArgument(source) + " " + QuoteArgument(destination) + (delete ? " /MIR" : " /E") + " /W:1 /R:" + retries+ " /NFL /NDL /NJH /NJS /NS /NC /NP";

            if (excludePatterns.Count > 0)
            {
                argumentString += " /XF " + String.Join(" /XF ", excludePatterns.ConvertAll(QuoteArgument).ToArray());
            }

            pro.StartInfo.Arguments = argumentString;
            pro.StartInfo.UseShellExecute = false;
            pro.Start();
            // Blocks the calling thread until robocopy finishes; on the sync thread this holds up
            // every queued change.
            pro.WaitForExit();
            pro.Close();
        }

        static string QuoteArgument(string argument)
        {
            argument = argument.Replace("\"", "");
            // Trailing backslashes are doubled so the closing quote is not read as escaped, and
            // embedded quotes are dropped. Example: C:\dst\ becomes "C:\dst\\".
            int trailingBackslashes = argument.Length - argument.TrimEnd('\\').Length;
            return "\"" + argument + new string('\\', trailingBackslashes) + "\"";
        }

        public static bool IsMatchWildcards(List<string> wildcard, string path)
        {
            // An empty list builds the regex "()", which matches any path, so callers check Count
            // first.
            return WildcardsToRegex(wildcard).Match(path).Success;
        }

        /// <summary>
        /// All patterns are escaped and joined into one alternation and the match is unanchored, so a
        /// pattern hits anywhere inside the relative path; * stops at either path separator.
        /// </summary>
        static Regex WildcardsToRegex(List<string> wildcards)
        {
            return new Regex("(" + String.Join("|", wildcards.ConvertAll(Regex.Escape)).Replace(@"\?", ".").Replace(@"\*", @"[^/\\]*") + ")");
        }

    }
}

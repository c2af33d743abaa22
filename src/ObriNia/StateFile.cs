using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ObriNia
{
    // A mod's own state file, kept out of the shared BepInEx/config folder.
    internal static class StateFile
    {
        /// <summary>
        /// Only folders named as a plain day count against this limit. Snapshot folders start with
        /// their label, so they never match IsDaily and are never pruned.
        /// </summary>
        private const int KeepBackups = 7;

        // Where <file> is kept: the mod's own folder. A copy still in BepInEx/config, and
        // its .bak, is moved there first, unless the mod's folder already has one.
        internal static string PathOf(string mod, string file)
        {
            string path = Path.Combine(Folder(mod), file);
            // This runs on every call. MoveOld returns at once when the file is already in the
            // mod's folder, so after the first move it only checks two paths.
            MoveOld(Path.Combine(BepInEx.Paths.ConfigPath, file), path);
            MoveOld(Path.Combine(BepInEx.Paths.ConfigPath, file + ".bak"), path + ".bak");
            return path;
        }

        internal static string Folder(string mod)
        {
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "data", mod);
            Directory.CreateDirectory(path);
            return path;
        }

        private static void MoveOld(string old, string path)
        {
            try
            {
                // A file already in the mod's folder always wins. The old copy is then left in
                // BepInEx/config untouched.
                if (File.Exists(path) || !File.Exists(old)) return;
                // The copy comes before the rename, so a failure part way still leaves the data in
                // at least one of the two places.
                File.Copy(old, path);
                string kept = old + ".moved";
                // An earlier .moved copy is replaced, so only the last moved copy is kept.
                if (File.Exists(kept)) File.Delete(kept);
                File.Move(old, kept);
                Info.Invoke("State file moved out of BepInEx/config: " + Path.GetFileName(old)
                    + " -> " + path + " (the old one is kept as " + Path.GetFileName(kept) + ").");
            }
            catch (Exception ex)
            {
                Warn.Invoke("State file " + Path.GetFileName(old) + " could not be moved ("
                    + ex.Message + "); it is read where it is next time.");
            }
        }

        // A state file's lines. When the file is missing, empty (while its .bak is not) or
        // cannot be read, the .bak is read instead.
        internal static string[] ReadLines(string path)
        {
            // The daily backup runs before the read, so that day's copy holds the files as they
            // were before this session changed them.
            DailyBackup(path);
            string bak = path + ".bak";
            try
            {
                // An empty file is read only when there is no .bak with content. A 0-byte file
                // beside a 120-byte .bak reads the .bak.
                if (File.Exists(path)
                    && (new FileInfo(path).Length > 0L || !File.Exists(bak) || new FileInfo(bak).Length == 0L))
                    return File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                Warn.Invoke("State file " + Path.GetFileName(path) + " could not be read (" + ex.Message + "), trying its backup.");
            }
            try
            {
                if (File.Exists(bak))
                {
                    Warn.Invoke("State file " + Path.GetFileName(path) + " is missing or empty: read from " + Path.GetFileName(bak) + ".");
                    return File.ReadAllLines(bak);
                }
            }
            catch (Exception ex)
            {
                Warn.Invoke("State file backup " + Path.GetFileName(bak) + " could not be read (" + ex.Message + ").");
            }
            // Nothing readable gives an empty array, never null.
            return new string[0];
        }

        // Add a line, then run the daily backup.
        internal static void Append(string path, string line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Appending leaves the .bak as it was; only Rewrite refreshes it.
            File.AppendAllText(path, line + Environment.NewLine);
            DailyBackup(path);
        }

        // Write the whole file, first into a .tmp that is then moved in place; the previous
        // file is kept as .bak. When the replace fails, the files are copied instead.
        internal static void Rewrite(string path, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            string bak = path + ".bak";
            // The .tmp is written in full before the real file is touched, so a failed write
            // leaves the current file intact.
            File.WriteAllLines(tmp, lines);
            try
            {
                // File.Replace needs an existing target, so a first write moves the .tmp in
                // instead.
                if (File.Exists(path)) File.Replace(tmp, path, bak);
                else File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                Warn.Invoke("State file " + Path.GetFileName(path) + ": atomic replace failed (" + ex.Message + "), copying instead.");
                // This path is not atomic. The .bak is overwritten before the file is copied over.
                if (File.Exists(path)) File.Copy(path, bak, true);
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
        }

        // The day each folder was last checked for its daily backup.
        private static readonly Dictionary<string, string> backedUpOn = new Dictionary<string, string>();

        // Once a day per folder, its files (all but .tmp) are copied into backups/<date>,
        // unless that day's folder already exists; only the newest day folders are kept.
        internal static void DailyBackup(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                DateTime now = DateTime.Now;
                string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string done;
                // This is tracked per folder and per process only. After a restart, the check on
                // the day folder below stops a second copy that day.
                if (backedUpOn.TryGetValue(dir, out done) && done == today) return;
                // The day is marked before the copy, so a failed backup is not retried in this
                // process until the next day.
                backedUpOn[dir] = today;
                string archive = Path.Combine(dir, "backups");
                string day = Path.Combine(archive, today);
                if (Directory.Exists(day)) return;
                // Only top-level files are taken, so the backups folder is never copied into
                // itself.
                var files = Directory.GetFiles(dir).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (files.Length == 0) return;
                Directory.CreateDirectory(day);
                foreach (var f in files)
                    File.Copy(f, Path.Combine(day, Path.GetFileName(f)), true);
                // Only the day folders are taken away, and only whole.
                foreach (var d in Directory.GetDirectories(archive)
                             .Where(d => IsDaily(Path.GetFileName(d))).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal).Skip(KeepBackups).ToArray())
                    Directory.Delete(d, true);
                Info.Invoke("State files backed up to " + day + " (" + files.Length + " files, the " + KeepBackups + " newest days are kept).");
            }
            catch (Exception ex) { Warn.Invoke("Daily backup of the state files failed (" + ex.Message + ")."); }
        }

        private static bool IsDaily(string name)
        {
            DateTime when;
            return name.Length == 10
                && DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out when);
        }

        /// <summary>
        /// These logging hooks do nothing until the host assigns them.
        /// </summary>
        internal static Action<string> Info = t => { };
        internal static Action<string> Warn = t => { };

        // A state file is any file that is not a .bak, .tmp or .moved.
        private static bool IsStateFile(string path)
        {
            string n = Path.GetFileName(path);
            return !n.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                && !n.EndsWith(".moved", StringComparison.OrdinalIgnoreCase);
        }

        // An on-demand backup: the files of a folder copied into a timestamped folder of
        // their own under backups. Returns that folder's name.
        internal static string Snapshot(string dir, string label, out int count)
        {
            count = 0;
            // The stamp is the label, a dash, then local time to the second. Two snapshots with
            // the same label in the same second share one folder, and the later copies overwrite
            // the earlier ones.
            string stamp = label + "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string archive = Path.Combine(dir, "backups");
            // Unlike the restore, this also copies .bak and .moved files. A folder with no files
            // still gets an empty snapshot folder.
            var files = Directory.GetFiles(dir).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToArray();
            string day = Path.Combine(archive, stamp);
            Directory.CreateDirectory(day);
            foreach (var f in files)
            {
                File.Copy(f, Path.Combine(day, Path.GetFileName(f)), true);
                count++;
            }
            Info.Invoke("State files copied to " + day + " (" + count + " files).");
            return stamp;
        }

        internal static List<KeyValuePair<string, string>> Backups(string dir)
        {
            var found = new List<KeyValuePair<string, string>>();
            string archive = Path.Combine(dir, "backups");
            if (!Directory.Exists(archive)) return found;
            // Folders are ordered by last write time, so daily and snapshot folders appear mixed
            // together.
            foreach (var daily in Directory.GetDirectories(archive).OrderByDescending(d => Directory.GetLastWriteTime(d)))
            {
                int files = Directory.GetFiles(daily).Count(IsStateFile);
                found.Add(new KeyValuePair<string, string>(Path.GetFileName(daily),
                    Directory.GetLastWriteTime(daily).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + ", " + files + " state files"));
            }
            return found;
        }

        // Copies a backup's state files back over the folder's, each through Rewrite.
        // Returns the number of state files copied back, or -1 when the backup is gone or
        // its name points outside the backups folder.
        internal static int RestoreFrom(string dir, string backupName)
        {
            // A name with path separators or ".." is refused, so the combined path stays inside
            // the backups folder.
            if (string.IsNullOrEmpty(backupName) || backupName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || backupName.Contains("..")) return -1;
            string archive = Path.Combine(dir, "backups");
            string source = Path.Combine(archive, backupName);
            if (!Directory.Exists(source)) return -1;
            int count = 0;
            foreach (var f in Directory.GetFiles(source).Where(IsStateFile))
            {
                // Going through Rewrite keeps each current file as its .bak. Files with no copy in
                // the backup are left as they are.
                Rewrite(Path.Combine(dir, Path.GetFileName(f)), File.ReadAllLines(f));
                count++;
            }
            Info.Invoke("State files restored from " + source + " (" + count + " files).");
            return count;
        }
    }
}

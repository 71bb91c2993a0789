using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EventRewards.Core
{
    /// <summary>
    /// Shared plumbing for the server registry files: an atomic replace that backs the previous
    /// file up first, so a write killed mid-flight can't blank the registry, and the rescue
    /// candidates such a write leaves behind.
    /// </summary>
    public static class ServerFiles
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Replaces a file through a sibling .tmp, backing the previous version up
        /// as .bak. A write killed mid-flight leaves the running file, the temp one,
        /// or the backup, never neither.
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            // The text is fully on disk as .tmp before the live file is touched.
            File.WriteAllText(tmp, text, Utf8NoBom);
            if (!File.Exists(path))
            {
                // File.Replace needs an existing target, so the first write moves instead.
                File.Move(tmp, path);
                return;
            }
            // The backup is copied before the replace, so a crash in between still leaves the
            // previous contents as .bak.
            File.Copy(path, path + ".bak", true);
            // A null backup path here because the copy above already made it.
            File.Replace(tmp, path, null);
        }

        /// <summary>
        /// Rescue sources left by an interrupted write, newest first. The .tmp is the
        /// write that was in flight; the .bak is what the previous write had replaced.
        /// </summary>
        public static List<string> RecoveryCandidates(string path)
        {
            var candidates = new List<string>();
            string[] suffixes = { ".tmp", ".bak" };
            // .tmp is checked before .bak so the newest data comes first.
            foreach (string suffix in suffixes)
            {
                string candidate = path + suffix;
                if (File.Exists(candidate))
                    candidates.Add(candidate);
            }
            return candidates;
        }
    }
}

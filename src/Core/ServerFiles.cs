using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EventRewards.Core
{
    /// <summary>
    /// Запись файла через временный файл с резервной копией.
    /// </summary>
    public static class ServerFiles
    {
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Replaces a file through a sibling .tmp, backing the previous version up
        /// as .bak. A write killed mid-flight leaves the running file, the temp one,
        /// or the backup, never neither.
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            // The new text is fully written before the real file is touched, so a failed write
            // leaves the old file intact.
            File.WriteAllText(tmp, text, Utf8NoBom);
            if (!File.Exists(path))
            {
                // File.Replace needs an existing destination, so a first write moves the file
                // instead.
                File.Move(tmp, path);
                return;
            }

            // The previous version is kept as .bak. A leftover .tmp or .bak is what
            // RecoveryCandidates reports.
            // The backup is copied before the replace, so a crash in between still leaves the
            // previous contents as .bak.
            File.Copy(path, path + ".bak", true);
            // A null backup path here because the copy above already made it.
            File.Replace(tmp, path, null);
        }

        /// <summary>
        /// Существующие <c>.tmp</c> и <c>.bak</c> рядом с файлом.
        /// Rescue sources left by an interrupted write, newest first. The .tmp is the
        /// write that was in flight; the .bak is what the previous write had replaced.
        /// </summary>
        public static List<string> RecoveryCandidates(string path)
        {
            List<string> found = new List<string>();
            string[] suffixes = { ".tmp", ".bak" };
            // .tmp is checked before .bak so the newest data comes first.
            foreach (string suffix in suffixes)
            {
                string candidate = path + suffix;
                if (File.Exists(candidate))
                {
                    found.Add(candidate);
                }
            }

            return found;
        }
    }
}

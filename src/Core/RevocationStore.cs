using System;
using System.Collections.Generic;
using System.IO;

namespace EventRewards.Core
{
    public static class RevocationStore
    {
        /// <summary>
        /// Numbers skipped after a recovery. A backup can lag behind the lost file, so entries
        /// numbered after it was written could be handed out again; jumping ahead by this many
        /// keeps new numbers past them.
        /// </summary>
        public const int RecoveredReserve = 1000;

        /// <summary>
        /// Never throws: every failure ends up in Error with Ok false. A missing file with no
        /// recovery candidates yields an empty list with Ok true.
        /// </summary>
        public static LoadResult Load(string path)
        {
            var r = new LoadResult();
            try
            {
                if (File.Exists(path))
                {
                    var parsed = RevocationJson.Parse(File.ReadAllText(path));
                    // A present but unreadable file is an error and never falls back to the
                    // backups, so it is not silently replaced by an older copy.
                    if (!parsed.Success)
                    {
                        r.Error = $"список изъятий {path} не прочитан: {parsed.Errors[0]}";
                        return r;
                    }
                    r.List = parsed.List;
                    r.Ok = true;
                    return r;
                }
                // Missing is NOT the same as empty: this file outlives its
                // server (every grant decodes against it), so losing it is
                // never normal. A server that dies between the two renames of
                // an atomic replace leaves no file — recover from the backup /
                // staging copy instead of silently forgetting every revocation
                // and restarting the number sequence.
                var recoveryCandidates = ServerFiles.RecoveryCandidates(path);
                if (recoveryCandidates.Count == 0)
                {
                    r.List = new RevocationList();
                    r.Ok = true;
                    return r;
                }
                // Candidates are tried in the order ServerFiles returns them; the first one that
                // parses wins, and each unreadable one only adds a warning.
                foreach (var candidate in recoveryCandidates)
                {
                    var parsed = RevocationJson.Parse(File.ReadAllText(candidate));
                    if (!parsed.Success)
                    {
                        r.Warnings.Add($"{candidate} не прочитан: {parsed.Errors[0]}");
                        continue;
                    }
                    parsed.List.ReserveNumbers(RecoveredReserve);
                    r.List = parsed.List;
                    r.Recovered = true;
                    r.RecoveredFrom = candidate;
                    r.Ok = true;
                    return r;
                }
                // Reached only when every candidate failed, so the caller gets no list and must
                // not overwrite the file with an empty one.
                r.Error = $"файла {path} нет, а {string.Join(" и ", recoveryCandidates)} не читаются — список изъятий не восстановлен; исправьте или удалите эти файлы";
                return r;
            }
            catch (Exception e)
            {
                r.Error = $"список изъятий {path} не прочитан: {e.Message}";
                return r;
            }
        }

        public static void Save(string path, RevocationList list)
        {
            // Atomic replace; Load's recovery path covers a crash between its renames.
            ServerFiles.WriteAtomic(path, RevocationJson.Serialize(list));
        }

        public sealed class LoadResult
        {
            public bool Ok;
            public RevocationList List;
            public bool Recovered;
            public string RecoveredFrom;
            public string Error;
            public readonly List<string> Warnings = new List<string>();
        }
    }
}

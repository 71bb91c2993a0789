/*
 * Holds a parsed give command: an optional player code, reward ids, a count that defaults to 1,
 * and an error. Ok means no error was set.
 */
using System.Collections.Generic;

namespace EventRewards.Core
{
    public sealed class GiveRequest
    {
        public int? Code;
        public List<string> Ids = new List<string>();
        public int Count = 1;
        public string Error;

        public bool Ok { get { return Error == null; } }

        // The ids, comma-separated.
        public string IdList { get { return string.Join(",", Ids); } }
    }
}

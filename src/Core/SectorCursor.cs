using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Position inside a list of sectors; a pass advances it in slices and
    /// resumes where it stopped.
    /// </summary>
    public sealed class SectorCursor
    {
        public int Sector;
        public int Index;

        public void Reset()
        {
            Sector = 0;
            Index = 0;
        }

        public bool Done(int sectorCount)
        {
            return Sector >= sectorCount;
        }

        /// <summary>
        /// Resumable: the cursor keeps Sector and Index, so the next call continues with the item
        /// after the last one visited. stop is checked before each item, so an item is never
        /// skipped or visited twice across calls, even when visit removes its item from the list.
        /// Null sectors are skipped.
        /// </summary>
        public void Walk<T>(IList<List<T>> sectors, Action<T> visit, Func<bool> stop)
        {
            while (Sector < sectors.Count)
            {
                var list = sectors[Sector];
                if (list != null)
                {
                    while (Index < list.Count)
                    {
                        if (stop())
                            return;
                        int count = list.Count;
                        visit(list[Index++]);
                        // A visit that takes its item out of the list (a destroyed ZDO leaves its
                        // sector) moves the next item into the visited index, which is then
                        // visited instead of skipped.
                        if (list.Count < count)
                            Index--;
                    }
                }
                Sector++;
                Index = 0;
            }
        }
    }
}

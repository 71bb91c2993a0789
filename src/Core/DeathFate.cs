using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    // What becomes of a reward's item when its bearer dies: the `onDeath` of its reward definition.
    /// <summary>
    /// What happens to an item on death.
    /// </summary>
    public enum DeathFate
    {
        Keep,    // returned on respawn
        Drop,    // lands at the death spot, like any other gear; the default
        Destroy, // gone from the world altogether
    }

    public static class DeathFates
    {
        public const string AllowedNames = "keep, drop, destroy";

        static readonly string[] Names = { "keep", "drop", "destroy" };

        public static bool TryParse(string name, out DeathFate fate)
        {
            // A null name falls back to index 0 (Keep) in `fate`, so callers must check the return
            // value before using it.
            int i = name == null ? -1 : Array.IndexOf(Names, name);
            // Index and enum value coincide only while Names keeps the declaration order Keep,
            // Drop, Destroy.
            fate = (DeathFate)(i < 0 ? 0 : i);
            return i >= 0;
        }

        public static string Name(DeathFate fate)
        {
            // Throws on a value outside the enum, since it indexes the array directly.
            return Names[(int)fate];
        }

        // The fate a tagged item carries: its reward definition's `onDeath`, Drop when there is no
        // catalog or the item names none of the catalog's rewards (a stale tag, a hand-typed one).
        public static DeathFate Of(IDictionary<string, string> customData, RewardCatalog catalog)
        {
            if (catalog == null)
            {
                return DeathFate.Drop;
            }
            RewardDefinition reward;
            // A missing tag or an id the catalog does not hold both land here and fall back to
            // Drop.
            if (!catalog.TryGet(RewardTag.GetId(customData), out reward))
            {
                return DeathFate.Drop;
            }
            return reward.OnDeath;
        }

        // Destroy holds only for a real death; any other loss drops the item instead.
        public static DeathFate Effective(DeathFate fate, bool realDeath)
        {
            // Keep and Drop pass through unchanged whatever realDeath is.
            return fate == DeathFate.Destroy && !realDeath ? DeathFate.Drop : fate;
        }

        // Where a Keep item goes on respawn: back in its own slot while that slot is still free, into the
        // tombstone when there is one, and as a forced drop otherwise.
        public static KeepPlacement Place(bool originalSlotFree, bool hasTombstone)
        {
            // The slot test comes first, so an item whose slot is free goes back there even when a
            // tombstone exists.
            return originalSlotFree ? KeepPlacement.Original :
                hasTombstone        ? KeepPlacement.Tombstone :
                                      KeepPlacement.Forced;
        }

        // What happens to a Keep item's equipped flag once it is back: an item no longer in the player's
        // inventory is unmarked; one that was not equipped, or is equipped already, needs nothing; otherwise
        // a living player equips it, while a dead one only gets the mark.
        public static KeepEquip Equip(bool wasEquipped, bool equippedNow, bool inPlayerInventory, bool dead)
        {
            // The tests run in order: the inventory check wins over everything, and a dead player
            // gets MarkEquipped instead of an equip.
            return !inPlayerInventory ? KeepEquip.Unmark :
                   !wasEquipped || equippedNow ? KeepEquip.None :
                   !dead ? KeepEquip.Equip :
                           KeepEquip.MarkEquipped;
        }
    }

    // Holds a player's non-Drop items between their removal at death and their placement at respawn,
    // generic over the item type.
    public sealed class DeathKeeper<T> where T : class
    {
        // What the removal remembered about one item: whether it was equipped, and its own fate.
        public struct Entry
        {
            public T Item;
            public bool WasEquipped;
            public DeathFate Fate;
        }

        readonly List<Entry> _held = new List<Entry>();

        public int Count { get { return _held.Count; } }

        // The batch as it stands, in removal order.
        public IReadOnlyList<Entry> Held { get { return _held; } }

        // Moves every item whose fate is not Drop out of the inventory into the batch; does nothing while
        // a batch is still held. Returns the count removed.
        public int Take(List<T> inventory, Func<T, DeathFate> fate, Func<T, bool> isEquipped)
        {
            // A batch still held means Restore has not run yet; taking again would mix two deaths
            // into one batch, so this refuses.
            if (inventory == null || _held.Count > 0)
            {
                return 0;
            }
            int taken = 0;
            int i = 0;
            while (i < inventory.Count)
            {
                T item = inventory[i];
                // A null entry is no fate at all.
                DeathFate f = item == null ? DeathFate.Drop : fate(item);
                // Drop items stay in place, and only then does the index advance; a removal shifts
                // the next item into slot i.
                if (f == DeathFate.Drop)
                {
                    i++;
                    continue;
                }
                // Read before RemoveAt, while the item is still in the inventory.
                bool equipped = isEquipped(item);
                // Iteration order is inventory order, so re-adding in removal order restores it exactly.
                inventory.RemoveAt(i);
                _held.Add(new Entry { Item = item, WasEquipped = equipped, Fate = f });
                taken++;
            }
            return taken;
        }

        // Hands each held item to destroy (Destroy fate) or putBack (any other) and clears the batch;
        // returns how many were destroyed. An item whose action declines or throws is told to onError
        // (when it threw) and added to `fallback` unless it is there already. `fallback` may be null.
        public int Restore(Func<Entry, bool> putBack, Func<Entry, bool> destroy, List<T> fallback, Action<Exception> onError)
        {
            if (_held.Count == 0)
            {
                return 0;
            }
            // The batch is copied and cleared before any callback runs, so a callback that throws
            // or re-enters Take cannot leave it half-restored.
            Entry[] batch = _held.ToArray();
            _held.Clear();
            int destroyed = 0;
            foreach (Entry e in batch)
            {
                bool done = false;
                try
                {
                    // A Destroy item never reaches putBack, even when destroy fails; it then goes
                    // to the fallback like any other failure.
                    done = e.Fate == DeathFate.Destroy ? destroy(e) : putBack(e);
                }
                catch (Exception ex)
                {
                    if (onError != null)
                    {
                        onError(ex);
                    }
                }
                if (done && e.Fate == DeathFate.Destroy)
                {
                    destroyed++;
                    continue;
                }
                // The Contains check keeps an item that a callback has already put into `fallback`
                // from being added twice.
                if (!done && fallback != null && !fallback.Contains(e.Item))
                {
                    fallback.Add(e.Item);
                }
            }
            return destroyed;
        }
    }
}

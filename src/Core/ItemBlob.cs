/*
 * Reads and edits a binary inventory snapshot. A private Reader walks a little-endian byte array
 * and throws when asked to read past the end or to decode an overlong length. ReadItem uses it to
 * step over one item, recording the item's byte range, stack and reward tags. TryParseInventory
 * and TryParseSingle add a version check and require the whole input to be consumed. RemoveTagged
 * parses a snapshot, rebuilds it without the matching tagged items by copying the remaining byte
 * ranges under a new header, and parses the result again before returning it. The file also holds
 * helpers for multishot fan angles, placed piece rewards and a roster record.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EventRewards.Core
{
    /// <summary>Один предмет снэпшота инвентаря. Offset/Length — диапазон блоба предмета,
    /// для удаления отдельно от остальных.</summary>
    public sealed class BlobItem
    {
        /// <summary>
        /// Offset counts from the start of the whole input array, so RemoveTagged can copy an
        /// item's bytes unchanged from the original data.
        /// </summary>
        public int Offset;
        public int Length;
        /// <summary>
        /// Stack is 1 unless flag bit 3 supplies a value, which may be 0.
        /// </summary>
        public int Stack;
        /// <summary>Значение ключа elralix.EventRewards.id; без ключа — null,
        /// OwnerId тогда 0.</summary>
        public string RewardId;
        public long OwnerId;
    }

    /// <summary>Результат удаления: новый блоб и сколько по каждому RewardId убрано
    /// в стаках (Stack 0 → считается за 1). При ошибке Data == null.</summary>
    public sealed class ItemBlobEdit
    {
        public byte[] Data;
        public string Error;
        /// <summary>
        /// Removed adds Math.Max(1, Stack) per RewardId; both collections are cleared if the
        /// rebuilt snapshot fails its check.
        /// </summary>
        public readonly Dictionary<string, int> Removed
            = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<BlobItem> RemovedItems = new List<BlobItem>();
    }

    public static class ItemBlob
    {
        /// <summary>
        /// Inclusive range of versions accepted by both parse methods.
        /// </summary>
        public const int MinVersion = 108;
        public const int MaxVersion = 109;
        private const int AbandonedDN = 107;

        /// <summary>
        /// ReadItem reads one extra trailing byte per item when the version is at least this value.
        /// </summary>
        private const int ChunksNCheats = 109;

        /// <summary>Разбирает снэпшот инвентаря. True при валидных данных, в том
        /// числе пустых.</summary>
        public static bool TryParseInventory(byte[] data, out List<BlobItem> items, out string error)
        {
            // items is never null on return and is emptied on every failure path.
            items = new List<BlobItem>();
            error = null;
            if (data == null || data.Length == 0)
            {
                // Null or empty input is a valid empty inventory here, whereas TryParseSingle
                // rejects it.
                return true;
            }
            try
            {
                var r = new Reader(data);
                // Header: a 4-byte little-endian version, then a 2-byte item count; RemoveTagged
                // rebuilds exactly these 6 bytes.
                int version = r.Int32();
                if (version < MinVersion || version > MaxVersion)
                {
                    error = "версия инвентаря " + version + " не поддерживается";
                    return false;
                }
                int n = r.UInt16();
                for (int i = 0; i < n; i++)
                {
                    items.Add(ReadItem(r, version));
                }
                // Every byte must belong to an item; a 3-byte remainder fails with 3 in the
                // message.
                if (r.Pos != data.Length)
                {
                    error = "лишние байты после " + n + " предметов (" + (data.Length - r.Pos) + ")";
                    items.Clear();
                    return false;
                }
                return true;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is FormatException)
            {
                error = "данные инвентаря повреждены";
                items.Clear();
                return false;
            }
        }

        /// <summary>
        /// Разбор одиночного предмета: байт версии и блоб предмета.
        /// </summary>
        public static bool TryParseSingle(byte[] data, out BlobItem item, out string error)
        {
            item = null;
            error = null;
            if (data == null || data.Length == 0)
            {
                error = "нет данных предмета";
                return false;
            }
            try
            {
                var r = new Reader(data);
                // A single item starts with a one-byte version, not the 4-byte one used by
                // inventories.
                int version = r.Byte();
                if (version < MinVersion || version > MaxVersion)
                {
                    error = "версия предмета " + version + " не поддерживается";
                    return false;
                }
                item = ReadItem(r, version);
                if (r.Pos != data.Length)
                {
                    error = "лишние байты после предмета (" + (data.Length - r.Pos) + ")";
                    item = null;
                    return false;
                }
                return true;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is FormatException)
            {
                error = "данные предмета повреждены";
                item = null;
                return false;
            }
        }

        /// <summary>Удаляет из снэпшота помеченные предметы, для которых match истинно;
        /// остальная часть блоба копируется побайтно. Результат сразу проверяется
        /// повторным разбором.</summary>
        public static ItemBlobEdit RemoveTagged(byte[] data, Func<BlobItem, bool> match)
        {
            var edit = new ItemBlobEdit();
            List<BlobItem> items;
            string error;
            if (!TryParseInventory(data, out items, out error))
            {
                edit.Error = error;
                return edit;
            }
            var keep = new List<BlobItem>(items.Count);
            foreach (BlobItem it in items)
            {
                // Items without a reward id are always kept, and a null match keeps everything.
                if (it.RewardId != null && match != null && match.Invoke(it))
                {
                    edit.RemovedItems.Add(it);
                    int prev;
                    edit.Removed.TryGetValue(it.RewardId, out prev);
                    edit.Removed[it.RewardId] = prev + Math.Max(1, it.Stack);
                }
                else
                {
                    keep.Add(it);
                }
            }
            // When nothing matched, Data and Error both stay null, and an empty Removed marks the
            // snapshot as unchanged.
            if (edit.RemovedItems.Count == 0)
            {
                return edit;
            }
            // Six header bytes plus the kept item lengths: kept items of 30 and 45 bytes give a
            // total of 81.
            int total = 4 + 2;
            foreach (BlobItem it in keep)
            {
                total += it.Length;
            }
            byte[] result = new byte[total];
            Buffer.BlockCopy(data, 0, result, 0, 4);
            // Little-endian, matching Reader.UInt16; keep.Count is at most the original 16-bit
            // count, so it fits in two bytes.
            result[4] = (byte)keep.Count;
            result[5] = (byte)(keep.Count >> 8);
            int pos = 6;
            foreach (BlobItem it in keep)
            {
                // Items sit back to back after the header, so copying each kept range in order
                // reproduces the layout without the removed items.
                Buffer.BlockCopy(data, it.Offset, result, pos, it.Length);
                pos += it.Length;
            }
            List<BlobItem> check;
            string checkError;
            // match cannot be null here, because reaching this point requires at least one item to
            // have been removed through it.
            if (!TryParseInventory(result, out check, out checkError) || check.Count != keep.Count
                || check.Exists(i => i.RewardId != null && match(i)))
            {
                edit.Error = "проверка результата не прошла" + (checkError != null ? ": " + checkError : "");
                edit.Removed.Clear();
                edit.RemovedItems.Clear();
                return edit;
            }
            edit.Data = result;
            return edit;
        }

        /// <summary>
        /// UTF-8 bytes of the reward key, for a raw search with ContainsBytes without parsing.
        /// </summary>
        public static readonly byte[] TagKeyBytes = Encoding.UTF8.GetBytes(RewardTag.Key);

        /// <summary>Поиск подпоследовательности байтов.</summary>
        public static bool ContainsBytes(byte[] data, byte[] pattern)
        {
            if (data == null || pattern == null || pattern.Length == 0 || data.Length < pattern.Length)
            {
                return false;
            }
            byte first = pattern[0];
            // last is the highest start index: for 10 data bytes and a 3-byte pattern, starts 0 to
            // 7 are tried.
            int last = data.Length - pattern.Length;
            int i = Array.IndexOf(data, first, 0, last + 1);
            while (i >= 0)
            {
                int j = 1;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return true;
                }
                // No start positions remain after last.
                if (i >= last)
                {
                    break;
                }
                // Searches positions i+1 through last, which is last - i positions.
                i = Array.IndexOf(data, first, i + 1, last - i);
            }
            return false;
        }

        private static BlobItem ReadItem(Reader r, int version)
        {
            // start marks where this item's bytes begin; Length is measured from here once all
            // fields are read.
            int start = r.Pos;
            // These 7 fixed bytes are skipped without being read.
            r.Skip(4);
            r.Skip(3);
            // Each flag bit enables an optional field, read in increasing bit order; bits 0 and 1
            // add nothing.
            int flags = r.Byte();
            int stack = 1;
            if ((flags & (1 << 2)) != 0)
            {
                // The value under bit 2 is read only to advance past it.
                r.UInt16();
            }
            if ((flags & (1 << 3)) != 0)
            {
                stack = r.UInt16();
            }
            if ((flags & (1 << 4)) != 0)
            {
                r.Skip(4);
            }
            if ((flags & (1 << 5)) != 0)
            {
                r.Skip(8);
                r.String();
            }
            if ((flags & (1 << 6)) != 0)
            {
                r.Skip(4);
            }
            string rewardId = null;
            long ownerId = 0;
            // Bit 7 adds key-value string pairs, counted by NumItems.
            int numItems = (flags & (1 << 7)) != 0 ? r.NumItems() : 0;
            for (int i = 0; i < numItems; i++)
            {
                string key = r.String();
                string value = r.String();
                // A later matching pair overwrites an earlier one; an empty value is ignored, so
                // an item with only an empty reward value counts as untagged.
                if (key == RewardTag.Key && !string.IsNullOrEmpty(value))
                {
                    rewardId = value;
                }
                else if (key == RewardTag.OwnerKey)
                {
                    // The owner is read wherever it appears among the pairs, before or after the
                    // reward key.
                    ownerId = RewardTag.ParseOwner(value);
                }
            }
            if (version >= ChunksNCheats || version == AbandonedDN)
            {
                r.Byte();
            }
            return new BlobItem
            {
                Offset = start,
                Length = r.Pos - start,
                Stack = stack,
                RewardId = rewardId,
                OwnerId = rewardId == null ? 0 : ownerId,
            };
        }

        /// <summary>
        /// A forward-only cursor over little-endian data; each read first calls Need, so Pos never
        /// moves past the end.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] _data;
            public int Pos;

            public Reader(byte[] data)
            {
                _data = data;
            }

            private void Need(int n)
            {
                // The n < 0 test also rejects a negative length decoded by String.
                if (n < 0 || Pos + n > _data.Length)
                {
                    throw new IndexOutOfRangeException();
                }
            }

            public void Skip(int n)
            {
                Need(n);
                Pos += n;
            }

            public int Byte()
            {
                Need(1);
                return _data[Pos++];
            }

            public int UInt16()
            {
                Need(2);
                // Low byte first: bytes 0x34 0x12 give 0x1234.
                int res = _data[Pos] | (_data[Pos + 1] << 8);
                Pos += 2;
                return res;
            }

            public int Int32()
            {
                Need(4);
                // A set top bit makes the result negative, which then fails the version range
                // check.
                int res = _data[Pos] | (_data[Pos + 1] << 8) | (_data[Pos + 2] << 16) | (_data[Pos + 3] << 24);
                Pos += 4;
                return res;
            }

            /// <summary>Число пар ключ-значение: байт, при старшем бите —
            /// ещё один байт младшей части.</summary>
            public int NumItems()
            {
                int n = Byte();
                if ((n & 0x80) != 0)
                {
                    // Bytes 0x81 0x02 give (1 << 8) | 2 = 258; values below 0x80 take one byte.
                    n = ((n & 0x7F) << 8) | Byte();
                }
                return n;
            }

            /// <summary>Строка: длина 7-битным varint, затем байты UTF-8.</summary>
            public string String()
            {
                int len = 0;
                int shift = 0;
                while (true)
                {
                    // Allows at most five length bytes; a sixth continuation throws
                    // FormatException.
                    if (shift > 28)
                    {
                        throw new FormatException();
                    }
                    int b = Byte();
                    // Bytes 0x96 0x01 give 0x16 | (1 << 7) = 150.
                    len |= (b & 0x7F) << shift;
                    if ((b & 0x80) == 0)
                    {
                        break;
                    }
                    shift += 7;
                }
                // Need rejects a length that runs past the end or decoded as negative.
                Need(len);
                string s = Encoding.UTF8.GetString(_data, Pos, len);
                Pos += len;
                return s;
            }
        }
    }

    public static class Multishot
    {
        public const int MaxCount = 7;

        public const float DefaultSpread = 4.0f;

        public const float MaxSpread = 30.0f;

        /// <summary>Угол снаряда в веере, градусы от оси: для count=5 при
        /// шаге 3 — −6 −3 0 3 6.</summary>
        public static float FanAngle(int index, int count, float spread)
        {
            // For count 4 and spread 4: -6, -2, 2, 6, so an even count has no projectile on the
            // axis.
            return count <= 1 ? 0f : (index - (count - 1) / 2f) * spread;
        }

        /// <summary>Строка тултипа залпа.</summary>
        public static string TooltipLine(int count)
        {
            // The word form switches at a count of 4.
            return "Залп: " + count + " " + (count <= 4 ? "снаряда" : "снарядов") + " за выстрел, тратится один";
        }
    }

    public static class PieceReward
    {
        public const string Key = "elralix.EventRewards.piece";

        public const float CloseMargin = 15.0f;

        public const string PieceUsage = "eventreward piece <id> | piece clear | piece "
            + "(глядя на постройку)";

        /// <summary>
        /// Ordinal set holding a single prefab name.
        /// </summary>
        private static readonly HashSet<string> PiecePrefabs
            = new HashSet<string>(StringComparer.Ordinal)
        {
            "piece_shieldgenerator",
        };

        public static bool IsPiecePrefab(string basePrefab)
        {
            return basePrefab != null && PiecePrefabs.Contains(basePrefab);
        }

        public static bool IsPiece(RewardDefinition d)
        {
            return d != null && IsPiecePrefab(d.BasePrefab);
        }

        /// <summary>Размещаемая награда — корабль или постройка.</summary>
        public static bool IsPlaced(RewardDefinition d)
        {
            return ShipReward.IsShip(d) || IsPiece(d);
        }

        /// <summary>Размещаемые среди id; порядок списка не меняется.</summary>
        public static List<string> PlacedIds(IEnumerable<string> ids, RewardCatalog catalog)
        {
            // Ids missing from the catalog are dropped along with those that are not placed.
            var list = new List<string>();
            foreach (string id in ids)
            {
                RewardDefinition d;
                if (catalog.TryGet(id, out d) && IsPlaced(d))
                {
                    list.Add(id);
                }
            }
            return list;
        }

        public static string FormatNotItems(IList<string> ids)
        {
            return "Награды-корабли и награды-постройки не выдаются предметом: "
                + string.Join(", ", ids) + " — корабль: eventreward ship <id> на палубе; "
                + "постройка: eventreward piece <id>, глядя на неё";
        }

        public static string ValidateTag(string id, string piecePrefab, RewardCatalog catalog)
        {
            // A null prefab means no piece is being looked at.
            if (piecePrefab == null)
            {
                return "Наведите взгляд на постройку (щитовой генератор)";
            }
            RewardDefinition d;
            if (!catalog.TryGet(id, out d))
            {
                // For an unknown id, the message lists the catalog rewards whose BasePrefab
                // matches the piece being looked at.
                var here = new List<string>();
                foreach (RewardDefinition reward in catalog.All)
                {
                    if (reward.BasePrefab == piecePrefab)
                    {
                        here.Add(reward.Id);
                    }
                }
                return "Неизвестная награда '" + id + "'"
                    + (here.Count > 0 ? "; награды для " + piecePrefab + ": "
                        + string.Join(", ", here) : "; в наборе нет наград для " + piecePrefab);
            }
            if (!IsPiece(d))
            {
                return "Награда '" + id + "' — не постройка (" + d.BasePrefab + ")";
            }
            if (d.BasePrefab != piecePrefab)
            {
                return "Награда '" + id + "' для " + d.BasePrefab + ", а это " + piecePrefab;
            }
            // Null means the tag is valid; any other value is the message to show.
            return null;
        }

        public static bool InDome(float distance, float radius, bool close)
        {
            // With radius 10 and distance 20: close gives 20 < 25 and counts as inside, not close
            // gives outside; a radius of 0 or less is never inside.
            return radius > 0f && distance < radius + (close ? CloseMargin : 0f);
        }

        public static bool RaidCovers(float distanceXZ, float eventRange)
        {
            // Strictly less, so a distance equal to the range is outside.
            return distanceXZ < eventRange;
        }
    }

    public sealed class RosterEntry
    {
        public long PlayerId;
        public string Name = "";
        public int Code;
        public DateTime FirstSeen;
        public DateTime LastSeen;
        public string Host = "";
    }
}

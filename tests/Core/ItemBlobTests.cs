/*
 * Builds item and inventory byte blobs by hand and checks how ItemBlob reads, rejects, searches
 * and edits them. Item writes a single item the way the version-109 reader expects it, and
 * Inventory puts a little-endian version and a two-byte item count in front of such items. The
 * static items are built once and shared by every test. Their reward-id and owner pairs cover
 * tagged, untagged, duplicate-key and non-numeric cases, and the expected values in each test are
 * traced from those pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class ItemBlobTests
    {
        const string Id = "elralix.EventRewards.id", Owner = "elralix.EventRewards.owner";

        /// <summary>
        /// Writes a UTF-8 string with its byte length in front, as a base-128 varint with the low
        /// seven bits first and the high bit set on every byte but the last. For the 200-byte name
        /// that gives 0xC8 then 0x01.
        /// </summary>
        static void Str(List<byte> b, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            int len = bytes.Length;
            for (; len >= 0x80; len >>= 7) b.Add((byte)(len | 0x80));
            b.Add((byte)len);
            b.AddRange(bytes);
        }

        // One item as version 109 writes it; `full` sets every skipped field and the two-byte pair
        // count as well.
        static byte[] Item(int? stack, bool full, params string[] pairs)
        {
            // Seven fixed leading bytes, then the flags byte. Every length and offset below
            // depends on this prefix staying seven bytes long.
            var b = new List<byte> { 1, 2, 3, 4, 5, 6, 7 };
            // The flags are 0x08 when a stack is written, 0x74 when full, and 0x80 when key-value
            // pairs follow. Full sets four extra bits, and each one makes the reader skip the
            // filler written for it below.
            b.Add((byte)((stack.HasValue ? 1 << 3 : 0) | (full ? 0x74 : 0) | (pairs.Length > 0 ? 1 << 7 : 0)));
            if (full) b.AddRange(new byte[2]);
            // The stack is written as two bytes, low byte first.
            if (stack.HasValue) b.AddRange(new[] { (byte)stack.Value, (byte)(stack.Value >> 8) });
            if (full)
            {
                // Twelve zero bytes, a 200-character name and four more zero bytes. They only have
                // to be skipped correctly for the pairs after them to be found.
                b.AddRange(new byte[12]);
                Str(b, new string('n', 200));
                b.AddRange(new byte[4]);
            }
            // A full item writes the pair count as the two bytes 0x80 and n, and the other form
            // writes it as the single byte n. Each pair is a key string followed by a value
            // string.
            if (pairs.Length > 0)
                b.AddRange(full ? new byte[] { 0x80, (byte)(pairs.Length / 2) } : new[] { (byte)(pairs.Length / 2) });
            foreach (string p in pairs) Str(b, p);
            // Every item ends with a zero byte, which the truncated and trailing cases depend on.
            b.Add(0);
            return b.ToArray();
        }

        /// <summary>
        /// The version goes in as four bytes from BitConverter and the item count as a low byte and
        /// a zero high byte. That makes the first item start at offset 6.
        /// </summary>
        static byte[] Inventory(int version, params byte[][] items) =>
            BitConverter.GetBytes(version).Concat(new[] { (byte)items.Length, (byte)0 }).Concat(items.SelectMany(i => i)).ToArray();

        static readonly byte[] Plain = Item(null, false);
        /// <summary>
        /// Tagged with reward id sword and owner 42, with a stack of 5, using the full layout.
        /// </summary>
        static readonly byte[] Sword = Item(5, true, Id, "sword", Owner, "42");
        /// <summary>
        /// Has an owner but an empty reward id, so it reads as untagged with owner 0 and stack 0.
        /// </summary>
        static readonly byte[] OwnerOnly = Item(0, false, Owner, "42", Id, "");
        /// <summary>
        /// A later empty id does not clear axe, and the owner x is not a number, so the owner reads
        /// as 0.
        /// </summary>
        static readonly byte[] Axe = Item(null, false, Id, "axe", Id, "", Owner, "x");
        /// <summary>
        /// Another sword with stack 0. Removing it still counts one item.
        /// </summary>
        static readonly byte[] SwordNoStack = Item(0, false, Id, "sword");

        [Fact]
        public void InventoryItemsAreReadWithTagsAndByteRanges()
        {
            // Without a stack field the stack reads as 1, which is why Plain and Axe show 1.
            // Offsets start at 6 and add up the byte lengths of the items before them.
            Assert.True(ItemBlob.TryParseInventory(Inventory(109, Plain, Sword, OwnerOnly, Axe), out var items, out var error));
            Assert.Null(error);
            Assert.Equal(new[] { null, "sword", null, "axe" }, items.Select(i => i.RewardId));
            Assert.Equal(new[] { 1, 5, 0, 1 }, items.Select(i => i.Stack));
            Assert.Equal(new long[] { 0, 42, 0, 0 }, items.Select(i => i.OwnerId));
            Assert.Equal(new[] { 6, 6 + Plain.Length, 6 + Plain.Length + Sword.Length }, items.Take(3).Select(i => i.Offset));
            Assert.Equal(Sword.Length, items[1].Length);
            // A null inventory counts as valid and empty rather than as an error.
            Assert.True(ItemBlob.TryParseInventory(null, out items, out error));
            Assert.Empty(items);
        }

        [Theory]
        [InlineData("version107")]
        [InlineData("truncated")]
        [InlineData("trailing")]
        [InlineData("longVarint")]
        public void DamagedInventoryIsRejected(string fault)
        {
            byte[] data = Inventory(109, Plain, Sword);
            switch (fault)
            {
                // The same item bytes under version 107 are refused because of the version alone.
                case "version107": data = Inventory(107, Plain); break;
                case "truncated": data = data.Take(data.Length - 1).ToArray(); break;
                case "trailing": data = data.Concat(new byte[] { 0 }).ToArray(); break;
                case "longVarint":
                    // An item holding one pair whose string length is a six-byte varint, longer
                    // than an int can hold, must be rejected instead of wrapping around.
                    data = Inventory(109, new byte[] { 1, 2, 3, 4, 5, 6, 7, 0x80, 1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01 });
                    break;
            }
            // On any failure the item list is still non-null and empty, and an error text is
            // always given.
            Assert.False(ItemBlob.TryParseInventory(data, out var items, out var error));
            Assert.NotNull(error);
            Assert.Empty(items);
        }

        [Fact]
        public void RemoveTaggedKeepsTheRestByteForByte()
        {
            // Sword (stack 5) and SwordNoStack (stack 0, counted as 1) are removed, so the total
            // for sword is 6. The item count in the header drops from 5 to 3, and the bytes of
            // every remaining item are kept unchanged.
            var edit = ItemBlob.RemoveTagged(Inventory(109, Plain, Sword, OwnerOnly, Axe, SwordNoStack), i => i.RewardId == "sword");
            Assert.Null(edit.Error);
            Assert.Equal(Inventory(109, Plain, OwnerOnly, Axe), edit.Data);
            Assert.Equal(6, edit.Removed["sword"]);
            Assert.Equal(2, edit.RemovedItems.Count);
        }

        [Fact]
        public void RemoveTaggedSkipsUntaggedAndDamaged()
        {
            // The predicate only sees tagged items: accepting everything still removes nothing
            // here. No change gives null Data and no error.
            var none = ItemBlob.RemoveTagged(Inventory(109, Plain, OwnerOnly), i => true);
            Assert.Null(none.Data);
            Assert.Null(none.Error);
            // An unknown version gives an error and null Data, and nothing is removed.
            var bad = ItemBlob.RemoveTagged(Inventory(110, Sword), i => true);
            Assert.Null(bad.Data);
            Assert.NotNull(bad.Error);
        }

        [Fact]
        public void SingleItemIsAVersionByteAndOneItem()
        {
            // A single-item blob has a one-byte version in front instead of the six-byte inventory
            // header.
            byte[] single = new byte[] { 109 }.Concat(Sword).ToArray();
            Assert.True(ItemBlob.TryParseSingle(single, out var item, out _));
            Assert.Equal(("sword", 42L), (item.RewardId, item.OwnerId));
            // A trailing byte fails the parse and also sets the out item to null.
            Assert.False(ItemBlob.TryParseSingle(single.Concat(new byte[] { 0 }).ToArray(), out item, out _));
            Assert.Null(item);
            Assert.False(ItemBlob.TryParseSingle(new byte[] { 107 }.Concat(Sword).ToArray(), out _, out _));
            Assert.False(ItemBlob.TryParseSingle(new byte[0], out _, out _));
        }

        [Theory]
        [InlineData("xxabc", "abc", true)]
        [InlineData("aabababc", "abc", true)]
        [InlineData("xxab", "abc", false)]
        [InlineData("abc", "", false)]
        public void ContainsBytesFindsAWholeRun(string data, string pattern, bool expected)
        {
            Assert.Equal(expected, ItemBlob.ContainsBytes(Encoding.ASCII.GetBytes(data), Encoding.ASCII.GetBytes(pattern)));
        }
    }
}

/*
 * Checks ServerFiles' file writes and leftover search, and RevocationStore's loading with
 * recovery, in a temporary folder. xUnit builds a new instance for every test, so each one gets
 * its own folder, which Dispose deletes. Writing goes through a tmp file and keeps the previous
 * content as bak. A missing main file is rebuilt from the first readable leftover, and a main file
 * that exists but cannot be read is not replaced.
 */
using System;
using System.IO;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class ServerFilesTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "er-tests-" + Guid.NewGuid().ToString("N"));
        readonly string _path;

        public ServerFilesTests()
        {
            Directory.CreateDirectory(_dir);
            _path = Path.Combine(_dir, "revocations.json");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// A serialized list with count entries, so its next number is count + 1.
        /// </summary>
        static string Saved(int count)
        {
            var list = new RevocationList();
            for (int i = 0; i < count; i++)
                list.Add(new[] { "a" }, 0, 0, null, DateTime.UtcNow);
            return RevocationJson.Serialize(list);
        }

        [Fact]
        public void WriteReplacesTheFileAndKeepsThePreviousAsBak()
        {
            // The first write has no previous file, so no leftovers remain.
            ServerFiles.WriteAtomic(_path, "first");
            Assert.Empty(ServerFiles.RecoveryCandidates(_path));
            ServerFiles.WriteAtomic(_path, "второй");
            Assert.Equal("второй", File.ReadAllText(_path));
            // The first byte is the UTF-8 lead byte of a Cyrillic letter, not a byte-order mark.
            Assert.Equal(0xD0, File.ReadAllBytes(_path)[0]);
            Assert.Equal("first", File.ReadAllText(_path + ".bak"));
            Assert.False(File.Exists(_path + ".tmp"));
        }

        [Fact]
        public void RecoveryCandidatesListTmpBeforeBak()
        {
            File.WriteAllText(_path + ".bak", "");
            // Candidates only need to exist, even when empty, and tmp is always listed before bak.
            Assert.Equal(new[] { _path + ".bak" }, ServerFiles.RecoveryCandidates(_path));
            File.WriteAllText(_path + ".tmp", "");
            Assert.Equal(new[] { _path + ".tmp", _path + ".bak" }, ServerFiles.RecoveryCandidates(_path));
        }

        [Fact]
        public void MissingFileWithoutLeftoversLoadsEmptyAndSavesBack()
        {
            var r = RevocationStore.Load(_path);
            Assert.True(r.Ok && !r.Recovered);
            Assert.Empty(r.List.Entries);
            r.List.Add(new[] { "a" }, 5, 1, "Ivar", DateTime.UtcNow);
            RevocationStore.Save(_path, r.List);
            var back = RevocationStore.Load(_path);
            Assert.True(back.Ok && !back.Recovered);
            Assert.Equal(File.ReadAllText(_path), RevocationJson.Serialize(back.List));
        }

        [Theory]
        [InlineData(true, ".tmp")]
        [InlineData(false, ".bak")]
        public void MissingFileIsRecoveredFromFirstReadableLeftover(bool tmpReadable, string from)
        {
            // The two leftovers hold different entry counts, so the next number shows which one
            // was used. Two entries give 3, plus the reserve.
            File.WriteAllText(_path + ".tmp", tmpReadable ? Saved(2) : "broken");
            File.WriteAllText(_path + ".bak", Saved(tmpReadable ? 1 : 2));
            var r = RevocationStore.Load(_path);
            Assert.True(r.Ok && r.Recovered);
            Assert.Equal(_path + from, r.RecoveredFrom);
            // A broken tmp that is skipped in favour of bak adds one warning.
            Assert.Equal(tmpReadable ? 0 : 1, r.Warnings.Count);
            Assert.Equal(3 + RevocationStore.RecoveredReserve, r.List.NextN);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnreadableFileOrLeftoversGiveAnErrorAndNoList(bool fileExists)
        {
            // With the main file present but broken, the readable bak is not used. Without a main
            // file, the broken leftovers give an error.
            File.WriteAllText(fileExists ? _path : _path + ".tmp", "broken");
            File.WriteAllText(_path + ".bak", fileExists ? Saved(1) : "broken too");
            var r = RevocationStore.Load(_path);
            Assert.False(r.Ok);
            Assert.Null(r.List);
            Assert.NotNull(r.Error);
        }
    }
}

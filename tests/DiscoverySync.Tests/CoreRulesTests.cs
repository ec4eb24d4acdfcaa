/*
 * Unit tests for the core rules, each calling static helpers or small classes directly, with no
 * game process or network. They cover splitting id lists into parts by count and by encoded size,
 * bounds on counts read from packages, the pending list that survives text serialization, the
 * tally of share replies, id and name checks, the world store's round trip through a temporary
 * folder, and the setting that takes a server's value while keeping the user's own. The store and
 * setting tests keep their state in instance fields, and xUnit builds a new class instance for
 * each test, so no test sees another's files or values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiscoverySync.Core.Discovery;
using DiscoverySync.Core.Network;
using DiscoverySync.Core.Persistence;
using DiscoverySync.Core.Settings;
using Xunit;

namespace DiscoverySync.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void SplitByCountKeepsOrderAndLastPartHoldsTheRest()
        {
            // 1025 ids with a limit of 512 give two full parts and a third holding the single id
            // left over, so the counts are 512, 512, 1.
            List<string> ids = Enumerable.Range(0, 1025).Select(i => "Item" + i).ToList();
            IReadOnlyList<IReadOnlyList<string>> parts = DiscoveryBatch.Split(ids, 512);
            Assert.Equal(new[] { 512, 512, 1 }, parts.Select(p => p.Count));
            // Flattening the parts must give back the input exactly: no id dropped, repeated or
            // moved.
            Assert.Equal(ids, parts.SelectMany(p => p));
            // An empty input yields no parts at all, not one empty part.
            Assert.Empty(DiscoveryBatch.Split(new List<string>(), 512));
        }

        [Fact]
        public void SplitBySizeCountsTheNameTablesOfEachPart()
        {
            List<string> ids = Enumerable.Range(0, 100).Select(i => "Item" + i).ToList();
            // Every id has its own long discoverer name, so the names, not the ids, fill the parts.
            Dictionary<string, string> discoverers = ids.ToDictionary(id => id, id => new string('n', 100) + id);
            var mods = new Dictionary<string, string>();
            // The count limit of 4096 is far above 100 ids, so only the 2000-byte limit can split
            // the list.
            IReadOnlyList<IReadOnlyList<string>> parts = DiscoveryBatch.SplitBySize(ids, 4096, 2000, discoverers, mods);

            Assert.Equal(ids, parts.SelectMany(p => p));
            // At roughly 120 bytes per id by the formula below (for example 1 + 6 + 9 + 1 + 106 =
            // 123 for "Item42"), about 16 ids fit in 2000 bytes, so 100 ids need about seven
            // parts.
            Assert.True(parts.Count > 5);
            foreach (IReadOnlyList<string> part in parts)
            {
                // The test's own size estimate for a part, one name entry per id plus the fixed 1,
                // 9 and 1 byte terms; every part must stay within the 2000-byte limit.
                int bytes = part.Sum(id => 1 + Encoding.UTF8.GetByteCount(id) + 9 + 1 + Encoding.UTF8.GetByteCount(discoverers[id]));
                Assert.True(bytes <= 2000, "part of " + bytes + " bytes");
            }

            // A shared name is written once per part, so the same ids with one name fit in one part.
            Dictionary<string, string> oneName = ids.ToDictionary(id => id, id => new string('n', 100));
            // With the 100-byte name counted once per part, the ids alone stay under 2000 bytes,
            // so the whole list is one part.
            Assert.Single(DiscoveryBatch.SplitBySize(ids, 4096, 2000, oneName, mods));
            // The byte limit of 196608 is never reached here, so the count limit of 40 decides:
            // 100 ids split as 40, 40, 20.
            Assert.Equal(new[] { 40, 40, 20 }, DiscoveryBatch.SplitBySize(ids, 40, 196608, oneName, mods).Select(p => p.Count));
        }

        [Fact]
        public void CountsReadFromAPackageAreBounded()
        {
            // Both 0 and MaxCount pass, so the range is inclusive at each end; -1 and MaxCount + 1
            // are the first values rejected on either side.
            Assert.True(DiscoveryBatch.IsValidCount(0));
            Assert.True(DiscoveryBatch.IsValidCount(DiscoveryBatch.MaxCount));
            Assert.False(DiscoveryBatch.IsValidCount(-1));
            Assert.False(DiscoveryBatch.IsValidCount(DiscoveryBatch.MaxCount + 1));
        }

        [Fact]
        public void PendingListSurvivesSerializeAndMergeAndShrinksOnConfirm()
        {
            var pending = new PendingDiscoveries();
            // Add returns true only for a new, valid id; the repeated "Resin" and " bad" with its
            // leading space both return false and change nothing.
            Assert.True(pending.Add("Resin"));
            Assert.True(pending.Add("Wood"));
            Assert.False(pending.Add("Resin"));
            Assert.False(pending.Add(" bad"));

            var restored = new PendingDiscoveries();
            // A null text merges nothing and does not throw.
            restored.Merge(null);
            // Blank lines and a line holding a control character follow the serialized ids; only
            // Resin and Wood come back, so both kinds of line are skipped.
            restored.Merge(pending.Serialize() + "\n\nline\u0001break");
            Assert.Equal(new[] { "Resin", "Wood" }, restored.Items);

            // Confirm returns true only if at least one of the given ids was pending; "Stone"
            // alone removes nothing.
            Assert.False(restored.Confirm(new List<string> { "Stone" }));
            Assert.True(restored.Confirm(new List<string> { "Resin", "Stone" }));
            Assert.Equal(new[] { "Wood" }, restored.Items);
            // With a single id left, the serialized text is just that id.
            Assert.Equal("Wood", restored.Serialize());
        }

        [Fact]
        public void ReplyTallyCompletesOnTheLastReplyAndKeepsTheFirstRefusal()
        {
            // The tally expects three replies; each Add passes a status, a received count and an
            // added count.
            var tally = new ShareReplyTally(3);
            Assert.False(tally.Add(0, 512, 500));
            Assert.False(tally.Add(3, 512, 0));
            // The third reply completes the expected count, so only this call returns true.
            Assert.True(tally.Add(0, 10, 4));
            // The first non-zero status, 3, is kept even though the last reply carried 0.
            Assert.Equal(3, tally.Status);
            // The counts are summed over all replies: 512 + 512 + 10 = 1034 received and 500 + 0 +
            // 4 = 504 added.
            Assert.Equal(1034, tally.Received);
            Assert.Equal(504, tally.Added);
        }

        [Fact]
        public void ItemIdsAndNamePartsMustFitOnOneLine()
        {
            Assert.True(DiscoveryValidator.IsValidItemId("ArmorLeatherChest"));
            Assert.False(DiscoveryValidator.IsValidItemId(null));
            Assert.False(DiscoveryValidator.IsValidItemId(" Wood"));
            Assert.False(DiscoveryValidator.IsValidItemId("Wo\tod"));
            // One character over MaxItemIdLength is already rejected.
            Assert.False(DiscoveryValidator.IsValidItemId(new string('a', DiscoveryValidator.MaxItemIdLength + 1)));

            Assert.True(CharacterKey.IsValidPart("Mushroom Mod"));
            Assert.False(CharacterKey.IsValidPart("   "));
            Assert.False(CharacterKey.IsValidPart("two\nlines"));
            // Create joins the id and the name with a colon, the key form the store returns in the
            // tests below.
            Assert.Equal("42:Hero", CharacterKey.Create("42", "Hero"));

            // On the server, origin 0 is not applied to the host and a non-zero origin is; on a
            // client nothing is applied.
            Assert.False(DiscoveryOriginPolicy.ShouldApplyToHost(0, isServer: true));
            Assert.True(DiscoveryOriginPolicy.ShouldApplyToHost(7, isServer: true));
            Assert.False(DiscoveryOriginPolicy.ShouldApplyToHost(7, isServer: false));
        }
    }

    /// <summary>
    /// Each test gets its own store root under the temp folder, named by a fresh GUID, and Dispose
    /// deletes it; warnings the store reports are collected in _warnings.
    /// </summary>
    public class WorldDiscoveryStoreTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ds-store-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// A new store for every call means loads read what was written to disk rather than
        /// anything held in memory; the first callback discards its messages.
        /// </summary>
        private WorldDiscoveryStore Store() => new WorldDiscoveryStore(_root, _ => { }, _warnings.Add);

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        [Fact]
        public void SavedWorldReadsBackWhole()
        {
            var characters = new[]
            {
                new CharacterConsentRecord("111", "Alice", CharacterConsentStatus.Accepted),
                new CharacterConsentRecord("222", "Bob", CharacterConsentStatus.Declined),
                new CharacterConsentRecord("333", "Cid", CharacterConsentStatus.NotChosen)
            };
            // Values are indexes into the characters list, with -1 also stored; they must come
            // back unchanged and in insertion order.
            var discoveries = new Dictionary<string, int> { ["Resin"] = 0, ["GlowMushroom"] = 1, ["Wood"] = -1 };
            var itemMods = new Dictionary<string, int> { ["GlowMushroom"] = 0 };
            Assert.True(Store().Save("123", discoveries, characters, new[] { new ModRecord("Mushroom Mod") }, itemMods, new[] { "Wood" }));

            WorldDiscoveryData data = Store().LoadState("123");
            Assert.Equal(new[] { "Resin", "GlowMushroom", "Wood" }, data.Discoveries.Keys);
            Assert.Equal(new[] { 0, 1, -1 }, data.Discoveries.Values);
            // Character keys come back in the "id:name" form that CharacterKey.Create builds.
            Assert.Equal(new[] { "111:Alice", "222:Bob", "333:Cid" }, data.Characters.Select(c => c.Key));
            Assert.Equal(new[] { CharacterConsentStatus.Accepted, CharacterConsentStatus.Declined, CharacterConsentStatus.NotChosen },
                data.Characters.Select(c => c.Status));
            // ItemMods maps an item id to an index into Mods, here 0 for "Mushroom Mod".
            Assert.Equal("Mushroom Mod", data.Mods[data.ItemMods["GlowMushroom"]].Name);
            Assert.Equal(new[] { "Wood" }, data.SharedByCommand);
            Assert.Empty(_warnings);
            // A world with no file loads with no discoveries.
            Assert.Empty(Store().LoadState("456").Discoveries);
        }

        [Fact]
        public void UnreadableFileIsAWarningAndAnEmptyWorld()
        {
            Directory.CreateDirectory(_root);
            // The item line names discoverer index 5 while the file lists no characters, so the
            // store warns "out of range" and returns an empty world rather than part of it.
            File.WriteAllText(Path.Combine(_root, "123.txt"), "DiscoverySync world 1\nitem\tResin\t5\t-1\t0\n");
            // A file without the header line is the second warning.
            File.WriteAllText(Path.Combine(_root, "456.txt"), "not a world file");

            Assert.Empty(Store().LoadState("123").Discoveries);
            Assert.Empty(Store().LoadState("456").Discoveries);
            Assert.Equal(2, _warnings.Count);
            Assert.Contains("out of range", _warnings[0]);

            // A world id containing a parent-folder step is refused, and no file appears outside
            // the root.
            Assert.False(Store().Save("../escape", new Dictionary<string, int>(), new CharacterConsentRecord[0], new ModRecord[0],
                new Dictionary<string, int>(), new string[0]));
            Assert.False(File.Exists(Path.Combine(_root, "..", "escape.txt")));
        }
    }

    /// <summary>
    /// Stands in for a stored setting: the control reads and writes _value as the shown value and
    /// _kept as the user's value kept in text.
    /// </summary>
    public class ServerControlledSettingTests
    {
        private bool _value;
        private string _kept = string.Empty;

        /// <summary>
        /// The constructor takes the shown value's getter and setter, the kept text's getter and
        /// setter, and a parser that turns kept text back into a value; constructing alone can
        /// already act, as the second test shows.
        /// </summary>
        private ServerControlledSetting<bool> Control() =>
            new ServerControlledSetting<bool>(() => _value, v => _value = v, () => _kept, k => _kept = k, bool.TryParse);

        [Fact]
        public void ServerValueShowsWhileControlledAndTheUsersComesBack()
        {
            _value = true;
            ServerControlledSetting<bool> control = Control();
            // Controlled with the server's value false: the shown value becomes false and the
            // user's true is kept as "True".
            control.Update(true, false);
            Assert.False(_value);
            Assert.Equal("True", _kept);

            // The user's value is kept once, not overwritten by the server's on later frames.
            control.Update(true, false);
            Assert.Equal("True", _kept);

            // No longer controlled: the kept "True" is parsed back into the shown value and the
            // kept text is cleared.
            control.Update(false, false);
            Assert.True(_value);
            Assert.Equal(string.Empty, _kept);
        }

        [Fact]
        public void ReleaseAndStartUpHandTheKeptValueBack()
        {
            _value = false;
            ServerControlledSetting<bool> control = Control();
            // Controlled with the server's value true over the user's false, then released: the
            // user's false is restored and nothing stays kept.
            control.Update(true, true);
            control.Release();
            Assert.False(_value);
            Assert.Equal(string.Empty, _kept);

            // A session that ended while controlled left the server's value and the kept one behind.
            _value = true;
            _kept = "False";
            // Constructing alone finds kept text left behind, puts the parsed false back and
            // clears it.
            Control();
            Assert.False(_value);
            Assert.Equal(string.Empty, _kept);
        }
    }
}

/*
 * Runs CatalogParser on small JSON catalogs built from one valid template entry. Each fault lands
 * in one of four outcomes: the whole file fails, the entry is dropped, the field is cleared, or
 * the value is clamped. Results are read through Success, the warning and error counts and the
 * catalog. Cleared and clamped cases compare serialized catalogs, so they also depend on
 * CatalogJson.
 */
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class CatalogParserTests
    {
        // One entry with a valid id, base and name, plus the extra fields; a later duplicate key
        // replaces the earlier one, so extra can also override id, basePrefab or name.
        static string Entry(string extra, string id = "r") =>
            "{'id':'" + id + "','basePrefab':'Sword','name':'N'" + (extra.Length > 0 ? "," + extra : "") + "}";

        /// <summary>
        /// Wraps entries in the top-level object the parser requires.
        /// </summary>
        static string File(params string[] entries) => "{'rewards':[" + string.Join(",", entries) + "]}";

        /// <summary>
        /// Only Sword passes as gear, quality may go up to 4, variants run from 0 to 2, one effect
        /// name is rejected and Wood counts as a plain item. narrowBases makes every capability
        /// check fail, which is how the cleared-field rows reach fields the base cannot carry.
        /// </summary>
        static ParseResult Parse(string json, bool tolerant = false, bool narrowBases = false) =>
            CatalogParser.Parse(json.Replace('\'', '"'), new BonusLimits(), p => p == "Sword",
                maxQuality: p => 4, variantCount: p => 3, ignoreUnknownBonuses: tolerant,
                effectExists: n => n != "Demister", isPlainItem: p => p == "Wood",
                isTrinket: p => !narrowBases, isSpellBase: p => !narrowBases, isThrowBase: p => !narrowBases,
                isTwoHandedBase: p => !narrowBases, isDualBase: p => !narrowBases, isMultishotBase: p => !narrowBases,
                isShockBase: p => !narrowBases, isThunderclapBase: p => !narrowBases, isLookBase: p => !narrowBases);

        // Every field of a valid file is read back by CatalogJsonTests; here, what the text alone
        // does not show.
        [Fact]
        public void ValidFileIsReadWithItsOwnChecks()
        {
            var r = Parse(File(
                Entry("'name':'2024-05-01','bonuses':{'toolTier':2.0},'effects':['Wishbone','Wishbone']"),
                "{'id':'wood','basePrefab':'Wood','name':'W','stack':50}"));
            Assert.True(r.Success);
            Assert.Empty(r.Warnings);
            var d = r.Catalog.All[0];
            // An entry without onDeath reads as Keep, and an effect listed twice is kept once.
            Assert.Equal(("2024-05-01", 2f, DeathFate.Keep), (d.Name, d.Bonuses.ToolTier, d.OnDeath));
            Assert.Equal(new[] { "Wishbone" }, d.Effects);
            // A stacked entry is checked as a plain item, not as gear.
            Assert.True(r.Catalog.TryGet("wood", out var w));
            Assert.Equal(50, w.Stack);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("[]")]
        [InlineData("{}")]
        [InlineData("{'rewards':{}}")]
        [InlineData("{'rewards':[]} {}")]
        public void UnreadableFileFails(string json)
        {
            var r = Parse(json);
            // Each row fails at file level with exactly one error: text that is not JSON, a
            // top-level array, no rewards key, rewards that is not an array, or text after the
            // object. The catalog is empty rather than null.
            Assert.False(r.Success);
            Assert.Single(r.Errors);
            Assert.Equal(0, r.Catalog.Count);
        }

        [Theory]
        [InlineData("'id':'a\\n'")]
        [InlineData("'id':5")]
        [InlineData("'basePrefab':'Axe'")]
        [InlineData("'basePrefab':null")]
        [InlineData("'name':''")]
        [InlineData("'quality':0")]
        [InlineData("'quality':1.5")]
        [InlineData("'variant':-1")]
        [InlineData("'bonuses':[]")]
        [InlineData("'bonuses':{'featherFall':1}")]
        [InlineData("'bonuses':{'carryWeight':'5'}")]
        [InlineData("'bonuses':{'doubleJump':1.5}")]
        [InlineData("'bonuses':{'nope':1}")]
        [InlineData("'bonuses':{'adrenalineOnKill':1}")]
        [InlineData("'bonuses':{'resist':[]}")]
        [InlineData("'bonuses':{'addDamage':{'fire':2,'ice':1}}")]
        [InlineData("'effects':'Wishbone'")]
        [InlineData("'noRepair':'yes'")]
        [InlineData("'onDeath':'burn'")]
        [InlineData("'spell':'boom'")]
        [InlineData("'returnToHand':1")]
        [InlineData("'dual':true,'oneHanded':true")]
        [InlineData("'multishot':8")]
        [InlineData("'multishotSpread':31")]
        [InlineData("'shockRadius':13")]
        [InlineData("'thunderclap':{'stamina':40}")]
        [InlineData("'thunderclap':{'size':4}")]
        [InlineData("'look':{'eyeColor':'zz0000'}")]
        [InlineData("'stack':1001")]
        public void BadEntryIsDroppedWithWarning(string extra)
        {
            // The faulty entry comes first, which shows that dropping it still lets the parser
            // reach the next one, with one warning per dropped entry. Wrong types, unknown keys,
            // out-of-bound values such as multishot 8 or stack 1001, and the dual plus oneHanded
            // conflict all drop the entry.
            var r = Parse(File(Entry(extra), Entry("", "ok")));
            Assert.True(r.Success);
            Assert.Equal("ok", Assert.Single(r.Catalog.All).Id);
            Assert.Single(r.Warnings);
        }

        [Theory]
        [InlineData("'noRepair':'yes'", true)]
        [InlineData("'effects':'Wishbone'", true)]
        [InlineData("'bonuses':{'nope':'x'}", true)]
        [InlineData("'bonuses':{'resist':{'ice':1}}", true)]
        [InlineData("'multishot':8", true)]
        [InlineData("'look':{'eyeColor':'zz0000','size':1}", true)]
        [InlineData("'bonuses':{'featherFall':1}", false)]
        [InlineData("'dual':true,'oneHanded':true", false)]
        [InlineData("'quality':0", false)]
        public void TolerantModeKeepsSomeFaultyEntries(string extra, bool kept)
        {
            // Tolerant mode keeps a string noRepair, an unknown bonus key and multishot 8. It
            // still drops a numeric featherFall, the dual plus oneHanded conflict and quality 0.
            var r = Parse(File(Entry(extra)), tolerant: true);
            Assert.Equal(kept ? 1 : 0, r.Catalog.Count);
        }

        // A field valid in itself but not for this entry is dropped with one warning; the entry
        // stays and reads as if the field were absent.
        [Theory]
        [InlineData("'bonuses':{'resist':{'fire':'mega'}}", false)]
        [InlineData("'bonuses':{'resist':{'ice':'immune'}}", false)]
        [InlineData("'bonuses':{'skillLevel':{'All':3}}", false)]
        [InlineData("'bonuses':{'damageSkill':{'Axes':'3'}}", false)]
        [InlineData("'effects':['Nope']", false)]
        [InlineData("'effects':['Demister']", false)]
        [InlineData("'adrenalineEffectDuration':10", false)]
        [InlineData("'adrenalineEffects':['Wishbone']", false)]
        [InlineData("'bonuses':{'adrenalineThreshold':-10}", true)]
        [InlineData("'adrenalineEffects':['WindRun']", true)]
        [InlineData("'adrenalineEffectDuration':10", true)]
        [InlineData("'spell':'nova'", true)]
        [InlineData("'returnToHand':true", true)]
        [InlineData("'oneHanded':true", true)]
        [InlineData("'dual':true", true)]
        [InlineData("'multishot':3", true)]
        [InlineData("'shockRadius':5", true)]
        [InlineData("'thunderclap':true", true)]
        [InlineData("'look':true", true)]
        public void UnsuitedFieldIsClearedAndEntryKept(string extra, bool narrowBases)
        {
            // A parse of the bare template is the reference: after clearing, the faulty entry must
            // serialize exactly like it.
            var plain = Parse(File(Entry("")));
            // With narrowBases every capability check fails for Sword, so fields such as spell,
            // dual or look are cleared. Rows with false are unsuited on any base, for example an
            // unknown resist level, a string damageSkill or a duration given without adrenaline
            // effects.
            var r = Parse(File(Entry(extra)), narrowBases: narrowBases);
            Assert.Single(r.Warnings);
            Assert.Equal(CatalogJson.Serialize(plain.Catalog), CatalogJson.Serialize(r.Catalog));
        }

        // Out-of-range values are clamped to the base's maxima and to BonusLimits, with a warning.
        [Theory]
        [InlineData("'quality':9", "'quality':4")]
        [InlineData("'variant':5", "'variant':2")]
        [InlineData("'bonuses':{'carryWeight':800}", "'bonuses':{'carryWeight':500}")]
        [InlineData("'bonuses':{'moveSpeed':-5}", "")]
        [InlineData("'bonuses':{'runStaminaDrain':-70}", "'bonuses':{'runStaminaDrain':-50}")]
        [InlineData("'bonuses':{'doubleJump':3}", "'bonuses':{'doubleJump':1}")]
        [InlineData("'bonuses':{'resist':{'fire':'immune'}}", "'bonuses':{'resist':{'fire':'veryResistant'}}")]
        [InlineData("'bonuses':{'resist':{'frost':'immune'}}", "'bonuses':{'resist':{'frost':'veryResistant'}}")]
        [InlineData("'bonuses':{'addDamage':{'fire':150}}", "'bonuses':{'addDamage':{'fire':100}}")]
        [InlineData("'bonuses':{'skillLevel':{'Axes':40}}", "'bonuses':{'skillLevel':{'Axes':25}}")]
        [InlineData("'adrenalineEffects':['WindRun'],'adrenalineEffectDuration':240",
                    "'adrenalineEffects':['WindRun'],'adrenalineEffectDuration':180")]
        public void OutOfRangeValueIsClampedToLimit(string extra, string clamped)
        {
            var expected = Parse(File(Entry(clamped)));
            var r = Parse(File(Entry(extra)));
            // The expected entry must parse without warnings, which shows the clamped value is
            // itself in range.
            Assert.Empty(expected.Warnings);
            Assert.Single(r.Warnings);
            // Quality 9 falls to the base maximum of 4, variant 5 to 2, carry 800 to 500 and
            // immune resist to veryResistant. moveSpeed −5 clamps to 0 and then serializes as
            // absent.
            Assert.Equal(CatalogJson.Serialize(expected.Catalog), CatalogJson.Serialize(r.Catalog));
        }

        [Fact]
        public void HardCeilingsAndNegativeLimit()
        {
            // A configured hull armor limit of 120 still gives 90, so a hard ceiling wins over a
            // looser limit, and a negative carry limit acts as 0.
            var limits = new BonusLimits { MaxHullArmorPercent = 120f, MaxCarryWeight = -10f };
            var warnings = new System.Collections.Generic.List<string>();
            var clamped = limits.Clamp(new RewardBonuses { HullArmor = 100f, CarryWeight = 5f }, "r", warnings);
            Assert.Equal((90f, 0f), (clamped.HullArmor, clamped.CarryWeight));
            // Each clamped field adds its own warning.
            Assert.Equal(2, warnings.Count);
        }

        [Fact]
        public void FirstValidEntryOfRepeatedIdWins()
        {
            // The first entry fails on quality 0 and does not claim the id, so A is the first
            // valid r and B is dropped as a repeat. The two warnings come from the bad quality and
            // the duplicate.
            var r = Parse(File(Entry("'quality':0"), Entry("'name':'A'"), Entry("'name':'B'")));
            Assert.Equal(1, r.Catalog.Count);
            Assert.Equal("A", r.Catalog.All[0].Name);
            Assert.Equal(2, r.Warnings.Count);
        }
    }
}

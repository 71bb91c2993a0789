/*
 * Pins the catalog format by parsing a fully populated catalog and requiring the serializer to
 * reproduce the input exactly, so the parser and the serializer are checked as a pair.
 */
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class CatalogJsonTests
    {
        // Written in the serializer's own form: every field the parser reads comes back unchanged,
        // and defaults (quality 1, no stack, the look's default fur and band keys) are left out.
        const string Canonical = "{'rewards':[" +
            "{'id':'a','basePrefab':'Sword','name':'A','description':'D','bonuses':{'carryWeight':100.0," +
            "'runStaminaDrain':-20.0,'doubleJump':1,'featherFall':true,'calmDome':true,'resist':{'fire':'resistant'}," +
            "'addDamage':{'frost':4.0},'skillLevel':{'Axes':5.0},'damageSkill':{'Bows':10.0}},'quality':3,'variant':1," +
            "'effects':['Wishbone'],'adrenalineEffects':['WindRun'],'adrenalineEffectDuration':30.0,'noRepair':true," +
            "'spell':'nova','returnToHand':true,'oneHanded':true,'multishot':3,'multishotSpread':6.0,'shockRadius':5.0," +
            "'thunderclap':{'radius':4.0,'damage':25.0,'force':300.0,'stagger':300.0,'stamina':200.0}," +
            "'look':{'eyeColor':'FF1A1A','eyeGlow':1.5,'accentColor':'8A0F12','accentStrength':0.8,'desaturate':0.0}," +
            "'onDeath':'destroy'}," +
            "{'id':'b','basePrefab':'Sword','name':'B','description':'','bonuses':{},'indestructible':true," +
            "'stack':5,'dual':true,'look':{'eyeColor':'00FF00','eyeGlow':2.0,'accentColor':'8A0F12'," +
            "'accentStrength':0.8,'desaturate':0.0,'furColor':'8A0F12','furStrength':0.5,'accentMinValue':0.45," +
            "'accentRamp':0.2},'onDeath':'keep'}]}";

        [Fact]
        public void SerializedCatalogParsesBackToTheSameText()
        {
            // Single quotes keep the literal readable; swapping them for double quotes works only
            // because no value contains an apostrophe.
            string json = Canonical.Replace('\'', '"');
            // Only the base predicate is given, and it accepts every prefab.
            var r = CatalogParser.Parse(json, new BonusLimits(), p => true);
            Assert.Empty(r.Warnings);
            // The comparison is an exact string match, so key order, number forms such as 100.0
            // and the omission of defaults are all part of the format. Changing any one of them
            // breaks this round trip.
            Assert.Equal(json, CatalogJson.Serialize(r.Catalog));
        }
    }
}

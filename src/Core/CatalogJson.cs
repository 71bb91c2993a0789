using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core
{
    /// <summary>Сериализация каталога наград в JSON.</summary>
    public static class CatalogJson
    {
        /// <summary>
        /// Output is one line of the form {"rewards":[...]}. Zero bonuses, false flags and default
        /// item fields are left out, so reading it back needs the same defaults: quality 1, variant
        /// 0, and stack and multishot absent unless above 1.
        /// Empty effect lists are left out as well, so any reader has to treat an absent key as its
        /// default. onDeath is always written.
        /// </summary>
        public static string Serialize(RewardCatalog catalog)
        {
            var Items = new JArray();
            foreach (RewardDefinition D in catalog.All)
            {
                var Bonuses = new JObject();
                foreach (string Name in RewardBonuses.FieldNames)
                {
                    float V = D.Bonuses.Get(Name);
                    if (V != 0f)
                    {
                        // Get returns a float, so doubleJump is taken from the int property and
                        // written as 2 rather than 2.0.
                        if (Name == "doubleJump") Bonuses[Name] = D.Bonuses.DoubleJump;
                        else Bonuses[Name] = V;
                    }
                }
                // флаги, resist, addDamage и скиллы
                if (D.Bonuses.FeatherFall) Bonuses["featherFall"] = true;
                if (D.Bonuses.Fireproof) Bonuses["fireproof"] = true;
                if (D.Bonuses.FairWind) Bonuses["fairWind"] = true;
                if (D.Bonuses.RainCloud) Bonuses["rainCloud"] = true;
                if (D.Bonuses.CalmDome) Bonuses["calmDome"] = true;
                // The resist object is written only when HasResist is true, and inside it only
                // levels other than None are included.
                if (D.Bonuses.HasResist)
                {
                    var ResistObj = new JObject();
                    for (int K = 0; K < Resist.TypeCount; K++)
                    {
                        ResistLevel Level = D.Bonuses.GetResist((ResistType)K);
                        if (Level != ResistLevel.None) ResistObj[Resist.TypeName((ResistType)K)] = Resist.LevelName(Level);
                    }
                    Bonuses["resist"] = ResistObj;
                }
                if (D.Bonuses.HasAddDamage)
                {
                    var AddDamage = new JObject();
                    for (int E = 0; E < ElementDamage.Count; E++)
                    {
                        float V = D.Bonuses.GetAddDamage((ElementType)E);
                        if (V != 0f) AddDamage[ElementDamage.Name((ElementType)E)] = V;
                    }
                    Bonuses["addDamage"] = AddDamage;
                }
                // Each of the three skill maps becomes its own key, named by RewardSkills.MapName,
                // and holds only the skills that are not zero.
                for (int M = 0; M < RewardSkills.MapCount; M++)
                {
                    SkillBonus Map = (SkillBonus)M;
                    if (!D.Bonuses.HasSkill(Map)) continue;
                    var Row = new JObject();
                    for (int I = 0; I < RewardSkills.Count; I++)
                    {
                        float V = D.Bonuses.GetSkill(Map, I);
                        if (V != 0f) Row[RewardSkills.Names[I]] = V;
                    }
                    Bonuses[RewardSkills.MapName(Map)] = Row;
                }

                // These five keys are always written, even when a string is null or the bonuses
                // object is empty.
                var Item = new JObject
                {
                    ["id"] = D.Id,
                    ["basePrefab"] = D.BasePrefab,
                    ["name"] = D.Name,
                    ["description"] = D.Description,
                    ["bonuses"] = Bonuses,
                };
                if (D.Quality != 1) Item["quality"] = D.Quality;
                if (D.Variant != 0) Item["variant"] = D.Variant;
                if (D.Effects.Count > 0) Item["effects"] = new JArray(D.Effects);
                if (D.AdrenalineEffects.Count > 0) Item["adrenalineEffects"] = new JArray(D.AdrenalineEffects);
                if (D.AdrenalineEffectDuration > 0f) Item["adrenalineEffectDuration"] = D.AdrenalineEffectDuration;
                // пишутся только поля, отличные от значений по умолчанию
                if (D.NoRepair) Item["noRepair"] = true;
                if (D.Indestructible) Item["indestructible"] = true;
                if (D.Spell != DvergrSpell.None) Item["spell"] = DvergrSpells.Name(D.Spell);
                if (D.ReturnToHand) Item["returnToHand"] = true;
                if (D.Stack > 1) Item["stack"] = D.Stack;
                if (D.OneHanded) Item["oneHanded"] = true;
                if (D.Dual) Item["dual"] = true;
                // multishotSpread is written only together with multishot.
                if (D.Multishot > 1)
                {
                    Item["multishot"] = D.Multishot;
                    Item["multishotSpread"] = D.MultishotSpread;
                }
                // 0 по умолчанию на выход не сериализуется
                if (D.ShockRadius > 0f) Item["shockRadius"] = D.ShockRadius;
                // пустой блок не сериализуется
                if (D.Thunderclap != null)
                {
                    var Tc = new JObject();
                    foreach (string Key in Thunderclap.Keys)
                        Tc[Key] = D.Thunderclap.Get(Key);
                    Item["thunderclap"] = Tc;
                }
                // внешний вид любой вещи; пустой блок не сериализуется
                if (D.Look != null)
                {
                    var Lk = new JObject
                    {
                        ["eyeColor"] = ArmorLook.FormatColor(D.Look.EyeColor),
                        ["eyeGlow"] = D.Look.EyeGlow,
                        ["accentColor"] = ArmorLook.FormatColor(D.Look.AccentColor),
                        ["accentStrength"] = D.Look.AccentStrength,
                        ["desaturate"] = D.Look.Desaturate,
                    };
                    // HasDefaultFurAndBand looks leave out the fur and accent ramp keys. The other five
                    // keys are always written.
                    if (!D.Look.HasDefaultFurAndBand)
                    {
                        Lk["furColor"] = ArmorLook.FormatColor(D.Look.FurColor);
                        Lk["furStrength"] = D.Look.FurStrength;
                        Lk["accentMinValue"] = D.Look.AccentMinValue;
                        Lk["accentRamp"] = D.Look.AccentRamp;
                    }
                    Item["look"] = Lk;
                }
                // судьба предмета при смерти игрока; пишется всегда
                Item["onDeath"] = DeathFates.Name(D.OnDeath);
                Items.Add(Item);
            }
            var Root = new JObject { ["rewards"] = Items };
            return Root.ToString(Formatting.None);
        }
    }
}

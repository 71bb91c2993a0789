using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core
{
    /// <summary>Serialization of the in-memory catalog into JSON.</summary>
    public static class CatalogJson
    {
        /// <summary>
        /// Writes the catalog as single-line JSON and omits default values to keep it compact. Zero
        /// bonuses, false flags, quality 1, variant 0, stack and multishot of 1 or less, and empty
        /// effect lists are all left out, so any reader has to treat an absent key as its default.
        /// onDeath is always written.
        /// </summary>
        public static string Serialize(RewardCatalog catalog)
        {
            JArray rewards = new JArray();
            foreach (RewardDefinition def in catalog.All)
            {
                JObject bonuses = new JObject();
                foreach (string field in RewardBonuses.FieldNames)
                {
                    // Every field is read as a float, so a zero check is enough to skip it.
                    // doubleJump is then written from the int property, so it appears as 2 rather
                    // than 2.0.
                    float value = def.Bonuses.Get(field);
                    if (value != 0f)
                    {
                        if (field == "doubleJump")
                        {
                            bonuses[field] = def.Bonuses.DoubleJump;
                        }
                        else
                        {
                            bonuses[field] = value;
                        }
                    }
                }
                if (def.Bonuses.FeatherFall)
                {
                    bonuses["featherFall"] = true;
                }
                if (def.Bonuses.Fireproof)
                {
                    bonuses["fireproof"] = true;
                }
                if (def.Bonuses.FairWind)
                {
                    bonuses["fairWind"] = true;
                }
                if (def.Bonuses.CalmDome)
                {
                    bonuses["calmDome"] = true;
                }
                // The resist object is written only when HasResist is true, and inside it only
                // levels other than None are included.
                if (def.Bonuses.HasResist)
                {
                    JObject resist = new JObject();
                    for (int r = 0; r < 8; r++)
                    {
                        ResistLevel level = def.Bonuses.GetResist((ResistType)r);
                        if (level != ResistLevel.None)
                        {
                            resist[Resist.TypeName((ResistType)r)] = Resist.LevelName(level);
                        }
                    }
                    bonuses["resist"] = resist;
                }
                if (def.Bonuses.HasAddDamage)
                {
                    JObject addDamage = new JObject();
                    for (int e = 0; e < 5; e++)
                    {
                        float v = def.Bonuses.GetAddDamage((ElementType)e);
                        if (v != 0f)
                        {
                            addDamage[ElementDamage.Name((ElementType)e)] = v;
                        }
                    }
                    bonuses["addDamage"] = addDamage;
                }
                // Each of the three skill maps becomes its own key, named by RewardSkills.MapName,
                // and holds only the skills that are not zero.
                for (int s = 0; s < 3; s++)
                {
                    SkillBonus map = (SkillBonus)s;
                    if (def.Bonuses.HasSkill(map))
                    {
                        JObject skills = new JObject();
                        for (int i = 0; i < 24; i++)
                        {
                            float v = def.Bonuses.GetSkill(map, i);
                            if (v != 0f)
                            {
                                skills[RewardSkills.Names[i]] = v;
                            }
                        }
                        bonuses[RewardSkills.MapName(map)] = skills;
                    }
                }

                JObject reward = new JObject
                {
                    ["id"] = def.Id,
                    ["basePrefab"] = def.BasePrefab,
                    ["name"] = def.Name,
                    ["description"] = def.Description,
                    ["bonuses"] = bonuses
                };
                if (def.Quality != 1)
                {
                    reward["quality"] = def.Quality;
                }
                if (def.Variant != 0)
                {
                    reward["variant"] = def.Variant;
                }
                if (def.Effects.Count > 0)
                {
                    reward["effects"] = new JArray(def.Effects);
                }
                if (def.AdrenalineEffects.Count > 0)
                {
                    reward["adrenalineEffects"] = new JArray(def.AdrenalineEffects);
                }
                if (def.AdrenalineEffectDuration > 0f)
                {
                    reward["adrenalineEffectDuration"] = def.AdrenalineEffectDuration;
                }
                if (def.NoRepair)
                {
                    reward["noRepair"] = true;
                }
                if (def.Indestructible)
                {
                    reward["indestructible"] = true;
                }
                if (def.Spell != DvergrSpell.None)
                {
                    reward["spell"] = DvergrSpells.Name(def.Spell);
                }
                if (def.ReturnToHand)
                {
                    reward["returnToHand"] = true;
                }
                if (def.Stack > 1)
                {
                    reward["stack"] = def.Stack;
                }
                if (def.OneHanded)
                {
                    reward["oneHanded"] = true;
                }
                if (def.Dual)
                {
                    reward["dual"] = true;
                }
                // The spread is written only together with a multishot greater than one. When
                // multishot is 1, the spread is not emitted at all.
                if (def.Multishot > 1)
                {
                    reward["multishot"] = def.Multishot;
                    reward["multishotSpread"] = def.MultishotSpread;
                }
                reward["onDeath"] = DeathFates.Name(def.OnDeath);
                rewards.Add(reward);
            }
            return new JObject { ["rewards"] = rewards }.ToString(Formatting.None);
        }
    }
}

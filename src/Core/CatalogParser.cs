/*
 * Turns JSON text holding a "rewards" array into a RewardCatalog wrapped in a ParseResult. Parse
 * handles whole-document failures by adding an error and returning early. It passes each array
 * element to ParseEntry, which drops a bad entry with one warning so the rest still load, and
 * Parse then removes duplicate ids. ParseEntry reads fields in a fixed order and hands nested
 * tables to ParseResist, ParseAddDamage, ParseSkillMap, ParseThunderclap, ParseLook and
 * ParseEffects, which share TryReadNumber and the same warnings list. Game knowledge comes in as
 * caller predicates: every optional one that is null simply skips its check, and
 * ignoreUnknownBonuses turns many strict rejections into silent skips.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core
{
    /// <summary>
    /// Разбор каталога наград из JSON. Не знает про Unity и ObjectDB:
    /// проверки префабов и эффектов приходят снаружи готовыми предикатами.
    /// </summary>
    public static class CatalogParser
    {
        /// <summary>
        /// Inclusive upper bound for the "stack" field, checked in ParseEntry and also shown in its
        /// warning text.
        /// </summary>
        public const int MaxStack = 1000;

        /// <summary>
        /// \z, unlike $, does not match before a trailing newline, so "abc\n" is rejected.
        /// Only lowercase ASCII letters, digits and underscore.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex IdPattern =
            new System.Text.RegularExpressions.Regex(@"^[a-z0-9_]+\z");

        /// <summary>
        /// Разбор JSON. Плохие записи отбрасываются с предупреждением,
        /// хорошие остаются — частично сломанный каталог лучше, чем пустой.
        /// </summary>
        public static ParseResult Parse(
            string json,
            BonusLimits limits,
            Func<string, bool> isValidBasePrefab,
            Func<string, int> maxQuality = null,
            Func<string, int> variantCount = null,
            bool ignoreUnknownBonuses = false,
            Func<string, bool> effectExists = null,
            Func<string, bool> isTrinket = null,
            Func<string, bool> isSpellBase = null,
            Func<string, bool> isThrowBase = null,
            Func<string, bool> isPlainItem = null,
            Func<string, bool> isTwoHandedBase = null,
            Func<string, bool> isDualBase = null,
            Func<string, bool> isMultishotBase = null,
            Func<string, bool> isShockBase = null,
            Func<string, bool> isThunderclapBase = null,
            Func<string, bool> isLookBase = null)
        {
            // Success is set only on the path that builds a catalog, so the early returns below
            // leave it as the constructor made it, with only Errors filled.
            var result = new ParseResult();

            JArray rewards;
            try
            {
                // A null json becomes empty text, so the StringReader constructor never sees null;
                // reading an empty document then fails inside the try and is reported through the
                // catch below like any other unreadable input.
                var reader = new JsonTextReader(new System.IO.StringReader(json ?? ""));
                // With no date parsing, date-like strings stay strings; otherwise an id, name or
                // description shaped like a timestamp would become a Date token and the "as
                // string" reads in ParseEntry would see null.
                reader.DateParseHandling = DateParseHandling.None;
                JObject root;
                using (reader)
                {
                    // Valid JSON whose root is not an object, such as a bare array or number,
                    // gives null here and ends up in the "no rewards array" error below rather
                    // than in the catch.
                    root = JToken.ReadFrom(reader) as JObject;
                    // ReadFrom consumes exactly one value, so any further successful Read means
                    // trailing content, for example two objects back to back; raising it as a
                    // JsonReaderException sends it to the same catch as a syntax error.
                    if (reader.Read())
                        throw new JsonReaderException("Лишние данные после JSON");
                }
                // A missing "rewards" key, or one holding a non-array, yields null here.
                rewards = root?["rewards"] as JArray;
            }
            catch (JsonException e)
            {
                // Document-level problems go to Errors and yield no catalog, unlike per-entry
                // problems, which go to Warnings.
                result.Errors.Add("JSON не читается: " + e.Message);
                return result;
            }

            if (rewards == null)
            {
                result.Errors.Add("В JSON нет массива 'rewards'");
                return result;
            }

            var definitions = new List<RewardDefinition>();
            // The first entry with a given id wins; for ids a, b, a the catalog keeps a and b and
            // warns about entry #2.
            var seen = new HashSet<string>();
            for (int i = 0; i < rewards.Count; i++)
            {
                // The array position i is passed along because warnings written before the id is
                // known can only refer to the entry by index.
                var def = ParseEntry(rewards[i], i, limits, isValidBasePrefab, maxQuality, variantCount,
                                     ignoreUnknownBonuses, effectExists, isTrinket, isSpellBase, isThrowBase,
                                     isPlainItem, isTwoHandedBase, isDualBase, isMultishotBase,
                                     isShockBase, isThunderclapBase, isLookBase, result.Warnings);
                // A null result means ParseEntry has already written its own warning, so nothing
                // is added here.
                if (def == null) continue;
                if (!seen.Add(def.Id))
                {
                    result.Warnings.Add($"Запись #{i}: повтор id '{def.Id}', пропущена");
                    continue;
                }
                definitions.Add(def);
            }

            // Success is true even when every entry was rejected; the catalog is then empty and
            // Warnings lists the reasons.
            result.Catalog = new RewardCatalog(definitions);
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Validates one entry and returns a RewardDefinition, or null to drop it. Every drop path
        /// adds a warning except ParseLook and ParseThunderclap in tolerant mode, which never drop.
        /// The id is read first so later warnings can name it, and basePrefab comes next because
        /// quality, variant and the weapon-specific fields are checked against it. In strict mode a
        /// malformed optional field drops the entry; in tolerant mode most of them fall back to
        /// their defaults. Fields that are valid but do not suit the base are discarded with a
        /// warning while the entry is kept.
        /// </summary>
        static RewardDefinition ParseEntry(
            JToken token, int index,
            BonusLimits limits,
            Func<string, bool> isValidBasePrefab,
            Func<string, int> maxQuality,
            Func<string, int> variantCount,
            bool ignoreUnknownBonuses,
            Func<string, bool> effectExists,
            Func<string, bool> isTrinket,
            Func<string, bool> isSpellBase,
            Func<string, bool> isThrowBase,
            Func<string, bool> isPlainItem,
            Func<string, bool> isTwoHandedBase,
            Func<string, bool> isDualBase,
            Func<string, bool> isMultishotBase,
            Func<string, bool> isShockBase,
            Func<string, bool> isThunderclapBase,
            Func<string, bool> isLookBase,
            List<string> warnings)
        {
            // Array elements that are strings, numbers, arrays or null are skipped.
            if (!(token is JObject obj))
            {
                warnings.Add($"Запись #{index}: не объект, пропущена");
                return null;
            }

            // The id must be a JSON string; a numeric id such as 5 has a non-string Value, so "as
            // string" gives null and the entry is dropped.
            string id = (obj["id"] as JValue)?.Value as string;
            if (id == null || !IdPattern.IsMatch(id))
            {
                warnings.Add($"Запись #{index}: id должен соответствовать [a-z0-9_]+, пропущена");
                return null;
            }

            string basePrefab = (obj["basePrefab"] as JValue)?.Value as string;
            // "stack" is looked at this early only to pick which prefab check applies; its full
            // validation happens near the end. A JSON integer above 1, for example 20, arms the
            // stackable check, while 1, 1.5, "20" or a missing field leave the equip check in
            // place.
            JToken stackToken = obj["stack"];
            // При stack > 1 префаб проверяется как обычный складываемый предмет,
            // иначе — как надеваемая вещь.
            bool stackArmed = isPlainItem != null &&
                              stackToken is JValue { Value: long stackBound } && stackBound > 1;
            // isValidBasePrefab is called without a null check, so callers must always supply it.
            // When stacked, only isPlainItem is asked and isValidBasePrefab is not, so a stackable
            // item passes even if it would fail the equip check, and the reverse.
            if (string.IsNullOrEmpty(basePrefab) ||
                !(stackArmed ? isPlainItem(basePrefab) : isValidBasePrefab(basePrefab)))
            {
                // One check covers the missing, unknown, not-equippable and not-stackable cases,
                // so the message lists them all.
                warnings.Add($"Награда '{id}': basePrefab '{basePrefab}' не найден, не надевается или складывается в стопку, пропущена");
                return null;
            }

            // The display name must be a non-empty JSON string; a number or boolean here drops the
            // entry.
            string displayName = (obj["name"] as JValue)?.Value as string;
            if (string.IsNullOrEmpty(displayName))
            {
                warnings.Add($"Награда '{id}': пустое name, пропущена");
                return null;
            }

            // Description is optional, and a missing or non-string value becomes an empty string
            // rather than a rejection.
            string description = (obj["description"] as JValue)?.Value as string ?? "";

            // An absent or null quality keeps 1.
            int quality = 1;
            JToken qualityToken = obj["quality"];
            if (qualityToken != null && qualityToken.Type != JTokenType.Null)
            {
                long rawQuality = 0;
                // Only an Integer token is accepted, so 2.0, which is a Float token, and "2" are
                // both rejected.
                bool validQuality = qualityToken.Type == JTokenType.Integer;
                if (validQuality)
                {
                    // A failing conversion, such as an integer too large for long, marks the value
                    // invalid instead of throwing out of the parser.
                    try { rawQuality = qualityToken.Value<long>(); }
                    catch (Exception)
                    {
                        validQuality = false;
                    }
                }
                // Capping at int.MaxValue makes the narrowing cast below safe.
                if (!validQuality || rawQuality < 1 || rawQuality > int.MaxValue)
                {
                    warnings.Add($"Награда '{id}': quality должен быть целым числом от 1, пропущена");
                    return null;
                }
                quality = (int)rawQuality;
            }
            if (maxQuality != null)
            {
                int cap = maxQuality(basePrefab);
                // A cap below 1 is taken as "no known limit" and leaves quality alone. Otherwise
                // quality is lowered, not rejected: quality 5 with a cap of 4 becomes 4 with a
                // warning.
                if (cap >= 1 && quality > cap)
                {
                    warnings.Add($"Награда '{id}': quality={quality} больше максимума {cap} для {basePrefab}, использовано {cap}");
                    quality = cap;
                }
            }

            // Запись без поля variant берёт 0.
            int variant = 0;
            // Same integer rules as quality, but the lower bound is 0 and the default is 0.
            JToken variantToken = obj["variant"];
            if (variantToken != null && variantToken.Type != JTokenType.Null)
            {
                long rawVariant = 0;
                bool validVariant = variantToken.Type == JTokenType.Integer;
                if (validVariant)
                {
                    try { rawVariant = variantToken.Value<long>(); }
                    catch (Exception)
                    {
                        validVariant = false;
                    }
                }
                if (!validVariant || rawVariant < 0 || rawVariant > int.MaxValue)
                {
                    warnings.Add($"Награда '{id}': variant должен быть целым числом от 0, пропущена");
                    return null;
                }
                variant = (int)rawVariant;
            }
            // Variant 0 is never compared with the count, so it stays valid even when variantCount
            // returns 0.
            if (variantCount != null && variant > 0)
            {
                int n = variantCount(basePrefab);
                if (variant >= n)
                {
                    // Out-of-range variants are clamped to the last one: variant 3 with n = 2
                    // becomes 1, and with n = 0 it becomes 0.
                    int clamped = n < 1 ? 0 : n - 1;
                    warnings.Add($"Награда '{id}': variant={variant} больше допустимого для {basePrefab} (вариантов: {n}), использовано {clamped}");
                    variant = clamped;
                }
            }

            var bonuses = new RewardBonuses();
            JToken bonusesToken = obj["bonuses"];
            // An absent or null bonuses field leaves every bonus at the RewardBonuses defaults;
            // any other non-object drops the entry.
            if (bonusesToken != null && bonusesToken.Type != JTokenType.Null)
            {
                if (!(bonusesToken is JObject bonusesObj))
                {
                    warnings.Add($"Награда '{id}': bonuses должен быть объектом, пропущена");
                    return null;
                }

                // Each property is tried in turn against boolean flags, resist, addDamage, skill
                // maps, the tolerant skip, adrenalineOnKill and finally plain numbers, and the
                // first match decides.
                foreach (var prop in bonusesObj.Properties())
                {
                    // Флаги вместо чисел: тип тут bool, а не float.
                    // These flags accept only true or false. A wrong type drops the entry even in
                    // tolerant mode.
                    if (prop.Name == "featherFall" || prop.Name == "fireproof" ||
                        prop.Name == "fairWind" || prop.Name == "calmDome" || prop.Name == "rainCloud")
                    {
                        if (prop.Value.Type != JTokenType.Boolean)
                        {
                            warnings.Add($"Награда '{id}': бонус '{prop.Name}' должен быть true или false, пропущена");
                            return null;
                        }
                        bool flag = prop.Value.Value<bool>();
                        // The condition above admits only five names, so the default branch can
                        // only be fairWind.
                        switch (prop.Name)
                        {
                            case "featherFall": bonuses.FeatherFall = flag; break;
                            case "fireproof":   bonuses.Fireproof = flag;   break;
                            case "calmDome":    bonuses.CalmDome = flag;    break;
                            case "rainCloud":   bonuses.RainCloud = flag;   break;
                            default:            bonuses.FairWind = flag;    break;
                        }
                        continue;
                    }

                    // Сопротивление — таблица «тип урона: уровень».
                    if (prop.Name == "resist")
                    {
                        // The helpers return false only to drop the whole reward; pair-level
                        // problems inside them are handled there.
                        if (!ParseResist(prop.Value, id, bonuses, ignoreUnknownBonuses, warnings)) return null;
                        continue;
                    }

                    // Добавочный урон — та же таблица, стихия вместо типа урона.
                    if (prop.Name == "addDamage")
                    {
                        if (!ParseAddDamage(prop.Value, id, bonuses, ignoreUnknownBonuses, warnings)) return null;
                        continue;
                    }

                    // Навыки — объект вида {'Axes': 4, 'Spears': -1}.
                    if (RewardSkills.TryParseMap(prop.Name, out var map))
                    {
                        // The map value chosen by the property name tells ParseSkillMap which
                        // skill table to fill.
                        if (!ParseSkillMap(prop.Value, id, map, bonuses, ignoreUnknownBonuses, warnings)) return null;
                        continue;
                    }

                    // In tolerant mode names missing from RewardBonuses.FieldNames are skipped
                    // silently. Because this runs before the adrenalineOnKill check, in tolerant
                    // mode that name is rejected only if it appears in FieldNames.
                    if (ignoreUnknownBonuses && Array.IndexOf(RewardBonuses.FieldNames, prop.Name) < 0)
                        continue;

                    // adrenalineOnKill отвергается явно, до общего разбора чисел.
                    if (prop.Name == "adrenalineOnKill")
                    {
                        warnings.Add($"Награда '{id}': бонус 'adrenalineOnKill' не поддерживается (убийство не определяется надёжно у атакующего), неизвестный бонус, пропущена");
                        return null;
                    }

                    // Strings such as "5" and booleans are rejected; only Integer and Float tokens
                    // go on.
                    if (prop.Value.Type != JTokenType.Integer && prop.Value.Type != JTokenType.Float)
                    {
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' должен быть числом, пропущена");
                        return null;
                    }
                    float value;
                    try
                    {
                        // The conversion sits in a try because a JSON number can fail to convert
                        // to float.
                        value = prop.Value.Value<float>();
                    }
                    catch (Exception)
                    {
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' не является допустимым числом, пропущена");
                        return null;
                    }
                    // Json.NET's reader accepts a NaN literal as a Float token, so it passes the
                    // type check above and is caught here.
                    if (float.IsNaN(value))
                    {
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' не является допустимым числом, пропущена");
                        return null;
                    }
                    // Уровень инструмента и число прыжков — целые числа: запись с дробью
                    // отклоняется как испорченная.
                    // 2.0 passes as an integer, and 2.5 does not.
                    if ((prop.Name == "toolTier" || prop.Name == "doubleJump") &&
                        value != Math.Floor(value))
                    {
                        // Whole numbers stored as floats pass the Math.Floor comparison, so only
                        // true fractions reach this warning.
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' должен быть целым числом, пропущена");
                        return null;
                    }
                    // Range limits are not applied here; limits.Clamp at construction clamps the
                    // collected bonuses.
                    // In strict mode an unrecognised name ends up here.
                    if (!bonuses.TrySet(prop.Name, value))
                    {
                        // A false return from TrySet means no bonus of this name could be set, and
                        // the entry is dropped.
                        warnings.Add($"Награда '{id}': неизвестный бонус '{prop.Name}', пропущена");
                        return null;
                    }
                }
            }

            // Эффекты проверяются по списку разрешённых в limits.
            var effects = new List<string>();
            // A non-array effects value drops the entry in strict mode and is ignored in tolerant
            // mode.
            JToken effectsToken = obj["effects"];
            if (effectsToken != null && effectsToken.Type != JTokenType.Null)
            {
                if (!(effectsToken is JArray effectsArr))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': effects должен быть массивом имён эффектов, пропущена");
                        return null;
                    }
                }
                else
                {
                    // ParseEffects never drops the reward; rejected names are only warned about
                    // and left out of the list.
                    ParseEffects(effectsArr, id, "effects", limits.AllowedEffects, "AllowedEffects",
                                 effectExists, ignoreUnknownBonuses, effects, warnings);
                }
            }

            // Поля адреналина действуют только на украшении; на другой вещи
            // они отбрасываются с предупреждением.
            bool trinket = isTrinket == null || isTrinket(basePrefab);
            // The message tail shared by every adrenaline-related field that is discarded on a
            // non-trinket base.
            string trinketOnly = $"действует только на украшение, а basePrefab '{basePrefab}' не украшение — поле отброшено";
            // The adrenaline threshold and duration may already have been set from the bonuses
            // object above. They are zeroed here with a warning, and the entry is kept.
            if (!trinket)
            {
                if (bonuses.AdrenalineThreshold != 0f)
                {
                    warnings.Add($"Награда '{id}': adrenalineThreshold {trinketOnly}");
                    bonuses.AdrenalineThreshold = 0f;
                }
                if (bonuses.AdrenalineDuration != 0f)
                {
                    warnings.Add($"Награда '{id}': adrenalineDuration {trinketOnly}");
                    bonuses.AdrenalineDuration = 0f;
                }
            }

            // Эффекты, выдаваемые при адреналине, и их длительность в секундах. Без списка
            // эффектов длительность не действует.
            var adrenalineEffects = new List<string>();
            // On a non-trinket base the field is warned about and ignored whatever its shape, so a
            // malformed value there never drops the entry.
            JToken adrenalineToken = obj["adrenalineEffects"];
            if (adrenalineToken != null && adrenalineToken.Type != JTokenType.Null)
            {
                if (!trinket)
                {
                    warnings.Add($"Награда '{id}': adrenalineEffects {trinketOnly}");
                }
                else if (!(adrenalineToken is JArray adrenalineArr))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': adrenalineEffects должен быть массивом имён эффектов, пропущена");
                        return null;
                    }
                }
                else
                {
                    // Отдельный белый список для эффектов адреналина.
                    ParseEffects(adrenalineArr, id, "adrenalineEffects", limits.AllowedAdrenalineEffects,
                                 "AllowedAdrenalineEffects", effectExists, ignoreUnknownBonuses,
                                 adrenalineEffects, warnings);
                }
            }

            // This must be read after adrenalineEffects, because the check below looks at the
            // final effect list. That list can also be empty because ParseEffects rejected every
            // name.
            float adrenalineEffectDuration = 0f;
            JToken adrenalineDurationToken = obj["adrenalineEffectDuration"];
            if (adrenalineDurationToken != null && adrenalineDurationToken.Type != JTokenType.Null)
            {
                if (!trinket)
                {
                    warnings.Add($"Награда '{id}': adrenalineEffectDuration {trinketOnly}");
                }
                else if (!TryReadNumber(adrenalineDurationToken, out float rawDuration))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': adrenalineEffectDuration должен быть числом секунд, пропущена");
                        return null;
                    }
                }
                else
                {
                    // The value that passes the number check is run through the limits, which are
                    // given the id and the warnings list.
                    adrenalineEffectDuration = limits.ClampAdrenalineEffectDuration(rawDuration, id, warnings);
                    // In strict mode a positive duration with no adrenaline effects is dropped to
                    // 0 with a warning, for example 10 seconds with an empty list; tolerant mode
                    // keeps it.
                    if (adrenalineEffectDuration > 0f && adrenalineEffects.Count == 0 && !ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': adrenalineEffectDuration не действует без adrenalineEffects, отброшено");
                        adrenalineEffectDuration = 0f;
                    }
                }
            }

            // A missing noRepair, or a non-boolean one in tolerant mode, leaves false.
            bool noRepair = false;
            JToken noRepairToken = obj["noRepair"];
            if (noRepairToken != null && noRepairToken.Type != JTokenType.Null)
            {
                if (noRepairToken.Type != JTokenType.Boolean)
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': noRepair должен быть true или false, пропущена");
                        return null;
                    }
                }
                else
                {
                    noRepair = noRepairToken.Value<bool>();
                }
            }

            // Same pattern as noRepair: a strict non-boolean drops the entry, and a tolerant one
            // keeps false.
            bool indestructible = false;
            JToken indestructibleToken = obj["indestructible"];
            if (indestructibleToken != null && indestructibleToken.Type != JTokenType.Null)
            {
                if (indestructibleToken.Type != JTokenType.Boolean)
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': indestructible должен быть true или false, пропущена");
                        return null;
                    }
                }
                else
                {
                    indestructible = indestructibleToken.Value<bool>();
                }
            }

            // onDeath — судьба предмета при смерти. Без поля — keep.
            DeathFate onDeath = DeathFate.Keep;
            // Non-string values reach TryParse as null, and the warning prints the raw token so
            // the author sees what was written.
            JToken onDeathToken = obj["onDeath"];
            if (onDeathToken != null && onDeathToken.Type != JTokenType.Null)
            {
                string raw = onDeathToken.Type == JTokenType.String ? onDeathToken.Value<string>() : null;
                if (!DeathFates.TryParse(raw, out onDeath))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': onDeath '{onDeathToken}' не распознан " +
                                     $"(допустимы {DeathFates.AllowedNames}), пропущена");
                        return null;
                    }
                    // In tolerant mode an unrecognised fate becomes Drop, not the Keep used when
                    // the field is absent.
                    onDeath = DeathFate.Drop;
                }
            }

            // Заклинание посоха: действует только на посох с одиночным выстрелом, на прочем
            // предмете поле отбрасывается с предупреждением.
            var spell = DvergrSpell.None;
            JToken spellToken = obj["spell"];
            if (spellToken != null && spellToken.Type != JTokenType.Null)
            {
                // As with onDeath, a non-string value is passed as null and fails to parse.
                string raw = spellToken.Type == JTokenType.String ? spellToken.Value<string>() : null;
                if (!DvergrSpells.TryParse(raw, out spell))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': spell '{spellToken}' не распознан " +
                                     $"(допустимы {DvergrSpells.AllowedNames}), пропущена");
                        return null;
                    }
                }
                else if (isSpellBase != null && !isSpellBase(basePrefab))
                {
                    // The spell parsed, but the base fails isSpellBase, so it is reset to None and
                    // the entry is kept.
                    warnings.Add($"Награда '{id}': spell действует только на посох с одиночным выстрелом (магия стихий или крови), а basePrefab '{basePrefab}' не такой — поле отброшено");
                    spell = DvergrSpell.None;
                }
            }

            // Возврат в руку после броска: только для метательного оружия, на прочих предметах
            // поле отбрасывается с предупреждением.
            bool returnToHand = false;
            // Only a true value is checked against the base, so false is accepted on any item.
            JToken returnToken = obj["returnToHand"];
            if (returnToken != null && returnToken.Type != JTokenType.Null)
            {
                if (returnToken.Type == JTokenType.Boolean)
                {
                    returnToHand = returnToken.Value<bool>();
                    // A null isThrowBase skips the base check, and any true value is kept.
                    if (returnToHand && isThrowBase != null && !isThrowBase(basePrefab))
                    {
                        warnings.Add($"Награда '{id}': returnToHand действует только на метательное оружие (копьё), а basePrefab '{basePrefab}' не бросается — поле отброшено");
                        returnToHand = false;
                    }
                }
                else if (!ignoreUnknownBonuses)
                {
                    warnings.Add($"Награда '{id}': returnToHand должен быть true или false, пропущена");
                    return null;
                }
            }

            // Одноручный хват двуручного меча; на прочем оружии поле отбрасывается с предупреждением
            // — шаблон как у «spell» и «returnToHand».
            bool oneHanded = false;
            // Same pattern as returnToHand, with isTwoHandedBase deciding the base.
            JToken oneHandedToken = obj["oneHanded"];
            if (oneHandedToken != null && oneHandedToken.Type != JTokenType.Null)
            {
                if (oneHandedToken.Type == JTokenType.Boolean)
                {
                    oneHanded = oneHandedToken.Value<bool>();
                    if (oneHanded && isTwoHandedBase != null && !isTwoHandedBase(basePrefab))
                    {
                        warnings.Add($"Награда '{id}': oneHanded действует только на двуручный меч, а basePrefab '{basePrefab}' не такой — поле отброшено");
                        oneHanded = false;
                    }
                }
                else if (!ignoreUnknownBonuses)
                {
                    warnings.Add($"Награда '{id}': oneHanded должен быть true или false, пропущена");
                    return null;
                }
            }

            // Парный хват: только одноручный меч или топор.
            bool dual = false;
            // Same pattern again, with isDualBase deciding the base.
            JToken dualToken = obj["dual"];
            if (dualToken != null && dualToken.Type != JTokenType.Null)
            {
                if (dualToken.Type == JTokenType.Boolean)
                {
                    dual = dualToken.Value<bool>();
                    if (dual && isDualBase != null && !isDualBase(basePrefab))
                    {
                        warnings.Add($"Награда '{id}': dual действует только на одноручный меч или топор, а basePrefab '{basePrefab}' не такой — поле отброшено");
                        dual = false;
                    }
                }
                else if (!ignoreUnknownBonuses)
                {
                    warnings.Add($"Награда '{id}': dual должен быть true или false, пропущена");
                    return null;
                }
            }

            // This runs after both flags may have been cleared for an unsuitable base. Both set to
            // true on a two-handed sword whose base fails isDualBase leaves dual false, so the
            // entry is kept with oneHanded.
            if (dual && oneHanded)
            {
                warnings.Add($"Награда '{id}': dual и oneHanded вместе не имеют смысла, пропущена");
                return null;
            }

            // Залповый выстрел лука и арбалета: неверное значение пропускает запись в строгом
            // режиме, на прочем оружии поле отбрасывается с предупреждением.
            const int MaxMultishot = Multishot.MaxCount;
            // One arrow per shot unless a valid value on a suitable base replaces it.
            int multishot = 1;
            JToken multishotToken = obj["multishot"];
            if (multishotToken != null && multishotToken.Type != JTokenType.Null)
            {
                long raw = 0;
                bool validInt = multishotToken.Type == JTokenType.Integer;
                if (validInt)
                {
                    try { raw = multishotToken.Value<long>(); }
                    catch (Exception)
                    {
                        validInt = false;
                    }
                }
                // An invalid or out-of-range value leaves 1 in tolerant mode; the upper bound
                // comes from Multishot.MaxCount.
                if (!validInt || raw < 1 || raw > MaxMultishot)
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': multishot должен быть целым числом от 1 до {MaxMultishot}, пропущена");
                        return null;
                    }
                }
                else if (raw > 1 && isMultishotBase != null && !isMultishotBase(basePrefab))
                {
                    // multishot keeps 1 here and the entry is kept.
                    warnings.Add($"Награда '{id}': multishot действует только на лук или арбалет, а basePrefab '{basePrefab}' не такой — поле отброшено");
                }
                else
                {
                    multishot = (int)raw;
                }
            }

            // Шаг веера между стрелами выстрела, градусы.
            float multishotSpread = Multishot.DefaultSpread;
            // The spread is read on its own, with no base check and no dependence on multishot.
            JToken spreadToken = obj["multishotSpread"];
            if (spreadToken != null && spreadToken.Type != JTokenType.Null)
            {
                bool validNumber = spreadToken.Type == JTokenType.Integer ||
                                   spreadToken.Type == JTokenType.Float;
                float raw = 0f;
                if (validNumber)
                {
                    try { raw = spreadToken.Value<float>(); }
                    catch (Exception)
                    {
                        validNumber = false;
                    }
                }
                // Сравнения с NaN ложны, поэтому NaN тоже отклоняется.
                if (!validNumber || !(raw >= 0f) || !(raw <= Multishot.MaxSpread))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': multishotSpread должен быть числом от 0 до {Multishot.MaxSpread}, пропущена");
                        return null;
                    }
                }
                else
                {
                    multishotSpread = raw;
                }
            }

            // Zero unless a valid radius is given on a base accepted by isShockBase.
            float shockRadius = 0f;
            JToken shockToken = obj["shockRadius"];
            if (shockToken != null && shockToken.Type != JTokenType.Null)
            {
                // ShockWave.IsValidRadius decides the range, and the warning shows its bounds
                // through Num.
                if (!TryReadNumber(shockToken, out float rawShock) ||
                    !ShockWave.IsValidRadius(rawShock))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': shockRadius должен быть числом от {Num(ShockWave.MinRadius)} до {Num(ShockWave.MaxRadius)} (метры), пропущена");
                        return null;
                    }
                }
                else if (isShockBase != null && !isShockBase(basePrefab))
                {
                    // shockRadius keeps 0 here and the entry is kept.
                    warnings.Add($"Награда '{id}': shockRadius действует только на двуручное оружие с ударом по площади (кувалда), а basePrefab '{basePrefab}' не такой — поле отброшено");
                }
                else
                {
                    shockRadius = rawShock;
                }
            }

            // Null means no thunderclap: either the field is absent, it was false, or tolerant
            // mode met something that was neither boolean nor object.
            Thunderclap thunderclap = null;
            JToken thunderclapToken = obj["thunderclap"];
            if (thunderclapToken != null && thunderclapToken.Type != JTokenType.Null)
            {
                // ParseThunderclap returns false only in strict mode, after it has written its own
                // warning.
                if (!ParseThunderclap(thunderclapToken, id, ignoreUnknownBonuses, warnings, out thunderclap))
                    return null;
                if (thunderclap != null && isThunderclapBase != null && !isThunderclapBase(basePrefab))
                {
                    warnings.Add($"Награда '{id}': thunderclap действует только на двуручное оружие с ударом по площади без своей второй атаки (кувалда), а basePrefab '{basePrefab}' не такой — поле отброшено");
                    thunderclap = null;
                }
            }

            ArmorLook look = null;
            JToken lookToken = obj["look"];
            if (lookToken != null && lookToken.Type != JTokenType.Null)
            {
                // Same contract as ParseThunderclap: false only in strict mode, and null when
                // there is no look.
                if (!ParseLook(lookToken, id, ignoreUnknownBonuses, warnings, out look))
                    return null;
                if (look != null && isLookBase != null && !isLookBase(basePrefab))
                {
                    warnings.Add($"Награда '{id}': look действует только на шлем, нагрудник или поножи, а basePrefab '{basePrefab}' не такой — поле отброшено");
                    look = null;
                }
            }

            // Размер стопки. Без поля — одна штука.
            int stack = 1;
            // The second, full read of "stack". The early read only chose the prefab check, so a
            // value such as 5000 still arms isPlainItem there and is rejected here in strict mode.
            JToken stackValueToken = obj["stack"];
            if (stackValueToken != null && stackValueToken.Type != JTokenType.Null)
            {
                long raw = 0;
                bool validInt = stackValueToken.Type == JTokenType.Integer;
                if (validInt)
                {
                    try { raw = stackValueToken.Value<long>(); }
                    catch (Exception)
                    {
                        validInt = false;
                    }
                }
                // In tolerant mode an invalid stack leaves the default of 1.
                if (!validInt || raw < 1 || raw > MaxStack)
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': stack должен быть целым числом от 1 до {MaxStack}, пропущена");
                        return null;
                    }
                }
                else
                {
                    stack = (int)raw;
                }
            }

            // Clamp runs last, after every early return, so its warnings appear only for entries
            // that are kept.
            return new RewardDefinition(
                id, basePrefab, displayName, description, limits.Clamp(bonuses, id, warnings), quality, variant,
                effects, adrenalineEffects, adrenalineEffectDuration, noRepair, onDeath, indestructible,
                spell, returnToHand, stack, oneHanded, dual, multishot, multishotSpread,
                shockRadius, thunderclap, look);
        }

        /// <summary>
        /// Внешность шлема, нагрудника или поножей: true — значения по умолчанию,
        /// объект — свои значения.
        /// </summary>
        static bool ParseLook(JToken token, string id, bool tolerant,
                              List<string> warnings, out ArmorLook result)
        {
            // The result stays null for false and for the tolerant non-object case, and that means
            // no look.
            result = null;
            if (token.Type == JTokenType.Boolean)
            {
                if (token.Value<bool>())
                    result = ArmorLook.Default;
                return true;
            }
            if (!(token is JObject obj))
            {
                // A look that is neither boolean nor object is ignored in tolerant mode; strict
                // mode drops the reward.
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': look должен быть true, false или объектом {{{string.Join(", ", ArmorLook.Keys)}}}, пропущена");
                return false;
            }

            // Each listed key overrides one default, and keys left out keep ArmorLook.Default. A
            // look with only one valid numeric key equals the defaults except that field.
            var c = ArmorLook.Default;
            int eyeColor = c.EyeColor, accentColor = c.AccentColor, furColor = c.FurColor;
            float eyeGlow = c.EyeGlow, accentStrength = c.AccentStrength, desaturate = c.Desaturate,
                  furStrength = c.FurStrength, accentMinValue = c.AccentMinValue,
                  accentRamp = c.AccentRamp;

            foreach (var prop in obj.Properties())
            {
                // An unknown key drops the whole reward in strict mode, unlike resist or skill
                // maps, where a bad pair only skips that pair.
                if (Array.IndexOf(ArmorLook.Keys, prop.Name) < 0)
                {
                    if (tolerant) continue;
                    warnings.Add($"Награда '{id}': look — неизвестное поле '{prop.Name}' (допустимы {string.Join(", ", ArmorLook.Keys)}), пропущена");
                    return false;
                }

                // Цвета задаются строками "RRGGBB".
                if (ArmorLook.IsColorKey(prop.Name))
                {
                    int rgb;
                    // A non-string value reaches TryParseColor as null and fails there.
                    if (!ArmorLook.TryParseColor(
                            prop.Value.Type == JTokenType.String ? prop.Value.Value<string>() : null, out rgb))
                    {
                        if (tolerant) continue;
                        warnings.Add($"Награда '{id}': look.{prop.Name} должен быть цветом \"RRGGBB\" (шестнадцатеричным), пропущена");
                        return false;
                    }
                    // Any color key other than eyeColor and furColor falls into the accent branch.
                    if (prop.Name == "eyeColor") eyeColor = rgb;
                    else if (prop.Name == "furColor") furColor = rgb;
                    else accentColor = rgb;
                    continue;
                }

                float value;
                if (!TryReadNumber(prop.Value, out value) || !ArmorLook.IsValid(prop.Name, value))
                {
                    if (tolerant) continue;
                    // These bounds exist only for the message; ArmorLook.IsValid holds the real
                    // rule. eyeGlow shows MaxEyeGlow as its maximum, accentRamp shows
                    // MinAccentRamp as its minimum, and every other field shows 0 to 1.
                    float max = prop.Name == "eyeGlow" ? ArmorLook.MaxEyeGlow : 1f;
                    float min = prop.Name == "accentRamp" ? ArmorLook.MinAccentRamp : 0f;
                    warnings.Add($"Награда '{id}': look.{prop.Name} должен быть числом от {Num(min)} до {Num(max)}, пропущена");
                    return false;
                }
                switch (prop.Name)
                {
                    case "eyeGlow": eyeGlow = value; break;
                    case "accentStrength": accentStrength = value; break;
                    case "desaturate": desaturate = value; break;
                    case "furStrength": furStrength = value; break;
                    case "accentMinValue": accentMinValue = value; break;
                    case "accentRamp": accentRamp = value; break;
                }
            }

            // The look is built only after every key has passed, so a strict failure never
            // produces a half-filled look.
            result = new ArmorLook(eyeColor, eyeGlow, accentColor, accentStrength,
                                   desaturate, furColor, furStrength,
                                   accentMinValue, accentRamp);
            return true;
        }

        /// <summary>
        /// Formats at most two decimals with a culture-independent point for warning text: 0.5
        /// gives "0.5", 2 gives "2" and 1.234 gives "1.23".
        /// </summary>
        static string Num(float v) =>
            v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Удар грома: true — значения по умолчанию, false — без удара,
        /// объект — свои значения в допустимых диапазонах.
        /// </summary>
        static bool ParseThunderclap(JToken token, string id, bool tolerant,
                                     List<string> warnings, out Thunderclap result)
        {
            // Same shape as ParseLook: true gives the defaults, false gives null and success, and
            // a non-object fails only in strict mode.
            result = null;
            if (token.Type == JTokenType.Boolean)
            {
                if (token.Value<bool>())
                    result = Thunderclap.Default;
                return true;
            }
            if (!(token is JObject tcObj))
            {
                if (tolerant)
                {
                    return true;
                }
                warnings.Add($"Награда '{id}': thunderclap должен быть true, false или объектом {{radius, damage, force, stagger, stamina}}, пропущена");
                return false;
            }
            // Unlisted fields keep the Thunderclap defaults, so an object naming only radius
            // changes nothing else.
            var c = Thunderclap.Default;
            float radius = c.Radius, damage = c.DamagePercent, force = c.ForcePercent,
                  stagger = c.StaggerPercent, stamina = c.StaminaPercent;
            foreach (var prop in tcObj.Properties())
            {
                // TryGetRange both checks that the name is known and supplies the bounds used just
                // below.
                if (!Thunderclap.TryGetRange(prop.Name, out float min, out float max))
                {
                    if (tolerant) continue;
                    warnings.Add($"Награда '{id}': thunderclap — неизвестное поле '{prop.Name}' (допустимы {string.Join(", ", Thunderclap.Keys)}), пропущена");
                    return false;
                }
                // The bounds are inclusive; TryReadNumber has already rejected strings, booleans
                // and NaN.
                if (!TryReadNumber(prop.Value, out float value) || value < min || value > max)
                {
                    if (tolerant) continue;
                    warnings.Add($"Награда '{id}': thunderclap.{prop.Name} должен быть числом от {Num(min)} до {Num(max)}, пропущена");
                    return false;
                }
                switch (prop.Name)
                {
                    case "radius":  radius = value;  break;
                    case "damage":  damage = value;  break;
                    case "force":   force = value;   break;
                    case "stagger": stagger = value; break;
                    case "stamina": stamina = value; break;
                }
            }
            // The value is built only after all fields have passed, matching ParseLook.
            result = new Thunderclap(radius, damage, force, stagger, stamina);
            return true;
        }

        /// <summary>
        /// Таблица сопротивлений «тип урона: уровень». Ошибочная пара
        /// пропускается с предупреждением.
        /// resist: {'Slash': 'veryResistant', 'Fire': 'immune'} — тип урона и уровень сопротивления.
        /// </summary>
        static bool ParseResist(JToken token, string id, RewardBonuses bonuses,
                                bool tolerant, List<string> warnings)
        {
            // A null resist counts as not set and keeps the reward.
            if (token.Type == JTokenType.Null)
                return true; // «не задано»
            if (!(token is JObject obj))
            {
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': бонус 'resist' должен быть объектом «тип урона: уровень», пропущена");
                return false;
            }
            foreach (var prop in obj.Properties())
            {
                // A non-string level is passed as null, so it fails TryParseLevel and takes the
                // unknown-level warning.
                var level = prop.Value.Type == JTokenType.String ? prop.Value.Value<string>() : null;
                bool validType = Resist.TryParseType(prop.Name, out var type);
                bool validLevel = Resist.TryParseLevel(level, out var lvl);
                if (validType && validLevel)
                {
                    // Valid pairs are written straight into the shared bonuses, whatever happens
                    // to later pairs.
                    bonuses.SetResist(type, lvl);
                    continue;
                }
                // A bad pair is skipped with a warning, and the reward is kept. Only a non-object
                // resist drops the reward.
                // Tolerant mode skips bad pairs without any warning.
                if (tolerant) continue;
                if (!validType)
                    warnings.Add($"Награда '{id}': resist — неизвестный тип урона '{prop.Name}' (допустимы {string.Join(", ", Resist.TypeNames)}), запись пропущена");
                else
                    warnings.Add($"Награда '{id}': resist {prop.Name} — неизвестный уровень '{prop.Value}' " +
                                 $"(допустимы slightlyResistant, resistant, veryResistant, immune), запись пропущена");
            }
            // Once resist is an object this always succeeds, so bad pairs can never drop the
            // reward.
            return true;
        }

        /// <summary>
        /// Добавочный урон оружия: «стихия: число», положенный к урону атаки.
        /// addDamage: {'Fire': 4, 'Lightning': 2} — добавочный урон стихией.
        /// </summary>
        static bool ParseAddDamage(JToken token, string id, RewardBonuses bonuses,
                                   bool tolerant, List<string> warnings)
        {
            if (token.Type == JTokenType.Null)
                return true;
            // A non-object value drops the reward only in strict mode.
            if (!(token is JObject obj))
            {
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': бонус 'addDamage' должен быть объектом «стихия: число», пропущена");
                return false;
            }
            // Pairs set before a bad one have already been written into bonuses, but a strict
            // failure discards the whole reward anyway.
            foreach (var prop in obj.Properties())
            {
                bool validType = ElementDamage.TryParse(prop.Name, out var type);
                bool validAmount = TryReadNumber(prop.Value, out var amount);
                if (validType && validAmount)
                {
                    bonuses.SetAddDamage(type, amount);
                    continue;
                }
                if (tolerant) continue;
                warnings.Add(!validType
                    ? $"Награда '{id}': addDamage — неизвестная стихия '{prop.Name}' (допустимы fire, frost, poison, lightning, spirit), пропущена"
                    : $"Награда '{id}': addDamage.{prop.Name} должен быть числом, пропущена");
                // Unlike resist and skill maps, one bad pair here drops the entire reward in
                // strict mode.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Бонусы навыков: объект «навык: число».
        /// Карты навыков: {'Axes': 4, 'Spears': -1}. 'All' не принимается.
        /// </summary>
        static bool ParseSkillMap(JToken token, string id, SkillBonus map, RewardBonuses bonuses,
                                  bool tolerant, List<string> warnings)
        {
            // The map's display name is fetched once for use in all the warnings below.
            string name = RewardSkills.MapName(map);
            if (token.Type == JTokenType.Null)
                return true;
            if (!(token is JObject obj))
            {
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': бонус '{name}' должен быть объектом «навык: число», пропущена");
                return false;
            }
            foreach (var prop in obj.Properties())
            {
                // Both checks run for every pair so the warning below can tell which part failed.
                bool validSkill = RewardSkills.TryParse(prop.Name, out int skill);
                bool validValue = TryReadNumber(prop.Value, out float value);
                if (validSkill && validValue)
                {
                    // The map chosen by the caller selects which table of bonuses the skill value
                    // is written into.
                    bonuses.SetSkill(map, skill, value);
                    continue;
                }
                if (tolerant) continue;
                // "All" is checked ahead of the unknown-skill case so it gets its own message,
                // with a hint about the 'damage' bonus only for the Damage map.
                if (prop.Name == "All")
                    warnings.Add($"Награда '{id}': {name} — навык 'All' не допускается" +
                                 (map == SkillBonus.Damage ? " (общий урон задаёт бонус 'damage')" : "") + ", запись пропущена");
                else if (!validSkill)
                    warnings.Add($"Награда '{id}': {name} — неизвестный навык '{prop.Name}' (допустимы {string.Join(", ", RewardSkills.Names)}), запись пропущена");
                else
                    warnings.Add($"Награда '{id}': {name} {prop.Name} — значение '{prop.Value}' не является числом, запись пропущена");
            }
            // Bad pairs only skip that pair, so after the object check the reward is always kept.
            return true;
        }

        /// <summary>
        /// Число из JSON — только JSON-числом; строка не число, NaN не принимается.
        /// </summary>
        static bool TryReadNumber(JToken token, out float value)
        {
            // The out value is 0 when the token is not a number.
            value = 0f;
            // JSON strings and booleans fail even when they look numeric, such as "3" or true;
            // Integer tokens are accepted and widened to float.
            if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                return false;
            // A conversion failure is turned into a false return instead of escaping to the
            // caller.
            try { value = token.Value<float>(); }
            catch (Exception) { return false; }
            // NaN can arrive as a Float token, so it is refused here for every caller.
            return !float.IsNaN(value);
        }

        /// <summary>
        /// Массив имён StatusEffect с проверкой по белому списку и по наличию.
        /// Действует и на effects, и на adrenalineEffects: разница только в белом
        /// списке и имени поля.
        /// </summary>
        static void ParseEffects(JArray arr, string id, string field, HashSet<string> allowed,
                                 string allowedName, Func<string, bool> effectExists,
                                 bool tolerant, List<string> into, List<string> warnings)
        {
            // Never drops the reward: it only filters names into the caller's list and, in strict
            // mode, warns about each one it rejects.
            foreach (var item in arr)
            {
                // Non-string items become null and count as not being an effect name.
                string name = item.Type == JTokenType.String ? item.Value<string>() : null;
                if (string.IsNullOrEmpty(name))
                {
                    if (!tolerant)
                        warnings.Add($"Награда '{id}': {field} — элемент '{item}' не является именем эффекта, пропущен");
                    continue;
                }
                // A repeat is dropped silently in both modes, so ["A", "A"] yields one "A". A
                // rejected name is never added, so repeating it warns again.
                if (into.Contains(name)) continue; // повтор в списке — не удвоение
                // A null whitelist means no whitelist check; in tolerant mode neither this check
                // nor the existence check runs.
                if (!tolerant && allowed != null && !allowed.Contains(name))
                {
                    warnings.Add($"Награда '{id}': {field} — эффект '{name}' не входит в {allowedName}, пропущен");
                    continue;
                }
                // A null effectExists skips the existence check, so only the whitelist applies.
                if (!tolerant && effectExists != null && !effectExists(name))
                {
                    warnings.Add($"Награда '{id}': {field} — эффект '{name}' не найден в ObjectDB, пропущен");
                    continue;
                }
                // Names are added in their first-seen order.
                into.Add(name);
            }
        }
    }
}

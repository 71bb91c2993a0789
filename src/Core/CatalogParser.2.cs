using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EventRewards.Core
{
    /// <summary>
    /// Парсинг JSON в <see cref="RewardCatalog"/>. Движок-независимо: проверка, что префаб годится
    /// в награду, приходит делегатом. Плохая запись пропускается с предупреждением.
    /// </summary>
    public static class CatalogParser
    {
        /// <summary>
        /// \z rather than $ so a trailing newline cannot slip through; only lowercase ASCII
        /// letters, digits and underscore.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[a-z0-9_]+\\z");

        /// <summary>Наибольший допустимый размер стопки награды.</summary>
        public const int MaxStack = 1000;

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
            Func<string, bool> isMultishotBase = null)
        {
            var result = new ParseResult();

            JArray rewards;
            try
            {
                // Dates are left as strings so a date-like string stays a String token and the
                // type checks below keep treating it as text.
                var reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None };
                using (reader)
                {
                    // A root that is not an object becomes null here and falls through to the
                    // missing 'rewards' error rather than an exception.
                    var root = JToken.ReadFrom(reader) as JObject;

                    // Один документ — не префикс и не два: после закрывающей скобки объекта
                    // другого содержимого быть не должно.
                    if (reader.Read())
                        throw new JsonReaderException("Лишние данные после JSON");

                    // Only a JArray is accepted; 'rewards' present with another type is reported
                    // the same way as absent.
                    rewards = root?["rewards"] as JArray;
                }
            }
            catch (JsonException e)
            {
                result.Errors.Add("JSON не читается: " + e.Message);
                return result;
            }

            if (rewards == null)
            {
                result.Errors.Add("В JSON нет массива 'rewards'");
                return result;
            }

            var list = new List<RewardDefinition>();
            var ids = new HashSet<string>();
            for (int i = 0; i < rewards.Count; i++)
            {
                // Duplicate ids are checked only after an entry parses, so a malformed first entry
                // does not block a later valid one with the same id; the first valid entry with an
                // id wins.
                var def = ParseEntry(rewards[i], i, limits, isValidBasePrefab, maxQuality, variantCount, ignoreUnknownBonuses, effectExists, isTrinket, isSpellBase, isThrowBase, isPlainItem, isTwoHandedBase, isDualBase, isMultishotBase, result.Warnings);
                if (def == null) continue;
                if (!ids.Add(def.Id))
                {
                    result.Warnings.Add($"Запись #{i}: повтор id '{def.Id}', пропущена");
                    continue;
                }
                list.Add(def);
            }

            // Success is set even when every entry was skipped, so an empty catalogue is a
            // successful parse with warnings.
            result.Catalog = new RewardCatalog(list);
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Одна запись каталога. Возвращает null и кладёт причину в warnings, если запись никуда не годится.
        /// </summary>
        private static RewardDefinition ParseEntry(
            JToken token,
            int index,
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
            List<string> warnings)
        {
            if (!(token is JObject obj))
            {
                warnings.Add($"Запись #{index}: не объект, пропущена");
                return null;
            }

            // A non-string id, such as a number, yields null and is rejected rather than
            // converted.
            string id = (obj["id"] as JValue)?.Value as string;
            if (id == null || !IdPattern.IsMatch(id))
            {
                warnings.Add($"Запись #{index}: id должен соответствовать [a-z0-9_]+, пропущена");
                return null;
            }

            string basePrefab = (obj["basePrefab"] as JValue)?.Value as string;
            var stackRaw = obj["stack"];
            // The stack field is peeked here, before it is validated, because a stack above 1
            // switches the base check to isPlainItem; a non-integer or out-of-range stack is
            // judged later.
            bool stacked = isPlainItem != null && stackRaw is JValue sv && sv.Value is long l && l > 1;
            // When stacked, only isPlainItem is asked and isValidBasePrefab is not, so a stackable
            // item passes even if it would fail the equip check, and the reverse.
            if (string.IsNullOrEmpty(basePrefab) || !(stacked ? isPlainItem(basePrefab) : isValidBasePrefab(basePrefab)))
            {
                warnings.Add($"Награда '{id}': basePrefab '{basePrefab}' не найден, не надевается или складывается в стопку, пропущена");
                return null;
            }

            string name = (obj["name"] as JValue)?.Value as string;
            if (string.IsNullOrEmpty(name))
            {
                warnings.Add($"Награда '{id}': пустое name, пропущена");
                return null;
            }
            string description = (obj["description"] as JValue)?.Value as string ?? "";

            int quality = 1;
            var qToken = obj["quality"];
            if (qToken != null && qToken.Type != JTokenType.Null)
            {
                long q = 0;
                bool ok = qToken.Type == JTokenType.Integer;
                // Value<long> can throw for an integer beyond long range; that case is treated as
                // a bad value, not a crash.
                if (ok) { try { q = qToken.Value<long>(); } catch (Exception) { ok = false; } }
                // Quality 0 or negative rejects the entry, while a quality above the base's
                // maximum is only clamped below.
                if (!ok || q < 1 || q > int.MaxValue)
                {
                    warnings.Add($"Награда '{id}': quality должен быть целым числом от 1, пропущена");
                    return null;
                }
                quality = (int)q;
            }
            if (maxQuality != null)
            {
                int max = maxQuality(basePrefab);
                // A maximum below 1 from the delegate means no known limit, so quality is left
                // unchanged.
                if (max >= 1 && quality > max)
                {
                    warnings.Add($"Награда '{id}': quality={quality} больше максимума {max} для {basePrefab}, использовано {max}");
                    quality = max;
                }
            }

            int variant = 0;
            var vToken = obj["variant"];
            if (vToken != null && vToken.Type != JTokenType.Null)
            {
                long v = 0;
                bool ok = vToken.Type == JTokenType.Integer;
                if (ok) { try { v = vToken.Value<long>(); } catch (Exception) { ok = false; } }
                if (!ok || v < 0 || v > int.MaxValue)
                {
                    warnings.Add($"Награда '{id}': variant должен быть целым числом от 0, пропущена");
                    return null;
                }
                variant = (int)v;
            }
            // Variant 0 is never checked against the count, so it stays valid even for a base that
            // reports no variants.
            if (variantCount != null && variant > 0)
            {
                int count = variantCount(basePrefab);
                if (variant >= count)
                {
                    // A count of 0 or less clamps to 0; for example count 3 and variant 5 gives 2.
                    int clamped = count < 1 ? 0 : count - 1;
                    warnings.Add($"Награда '{id}': variant={variant} больше допустимого для {basePrefab} (вариантов: {count}), использовано {clamped}");
                    variant = clamped;
                }
            }

            var bonuses = new RewardBonuses();
            var bonusToken = obj["bonuses"];
            if (bonusToken != null && bonusToken.Type != JTokenType.Null)
            {
                if (!(bonusToken is JObject bonusObj))
                {
                    warnings.Add($"Награда '{id}': bonuses должен быть объектом, пропущена");
                    return null;
                }
                foreach (var prop in bonusObj.Properties())
                {
                    // Флаги вместо чисел: тип тут bool, а не float.
                    if (prop.Name == "featherFall" || prop.Name == "fireproof" || prop.Name == "fairWind" || prop.Name == "calmDome")
                    {
                        if (prop.Value.Type != JTokenType.Boolean)
                        {
                            warnings.Add($"Награда '{id}': бонус '{prop.Name}' должен быть true или false, пропущена");
                            return null;
                        }
                        // Unlike numeric bonuses, a non-boolean flag rejects the entry even in
                        // tolerant mode.
                        bool flag = prop.Value.Value<bool>();
                        if (prop.Name == "featherFall") bonuses.FeatherFall = flag;
                        else if (prop.Name == "fireproof") bonuses.Fireproof = flag;
                        else if (prop.Name == "calmDome") bonuses.CalmDome = flag;
                        else bonuses.FairWind = flag;
                        continue;
                    }

                    // Сопротивления — не число, а объект «тип урона → уровень».
                    if (prop.Name == "resist")
                    {
                        // Resist, addDamage and skill maps are handled before the tolerant
                        // unknown-name skip, so these keys never need to be in FieldNames.
                        if (!ParseResist(prop.Value, id, bonuses, ignoreUnknownBonuses, warnings)) return null;
                        continue;
                    }

                    if (prop.Name == "addDamage")
                    {
                        if (!ParseAddDamage(prop.Value, id, bonuses, ignoreUnknownBonuses, warnings)) return null;
                        continue;
                    }

                    // Навыки — объект вида {'Axes': 4, 'Spears': -1}.
                    if (RewardSkills.TryParseMap(prop.Name, out var map))
                    {
                        if (!ParseSkillMap(prop.Value, id, map, bonuses, ignoreUnknownBonuses, warnings)) return null;
                        continue;
                    }

                    // In tolerant mode an unknown name is dropped silently here, before the
                    // adrenalineOnKill and number checks, so those two checks only ever reject in
                    // strict mode or for names listed in FieldNames.
                    if (ignoreUnknownBonuses && Array.IndexOf(RewardBonuses.FieldNames, prop.Name) < 0) continue;

                    // Адреналин за убийство не поддерживается: убийство у атакующего надёжно не определяется.
                    if (prop.Name == "adrenalineOnKill")
                    {
                        warnings.Add($"Награда '{id}': бонус 'adrenalineOnKill' не поддерживается " +
                                     $"(убийство не определяется надёжно у атакующего), неизвестный бонус, пропущена");
                        return null;
                    }

                    if (prop.Value.Type != JTokenType.Float && prop.Value.Type != JTokenType.Integer)
                    {
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' должен быть числом, пропущена");
                        return null;
                    }

                    float value;
                    // A double beyond float range may become infinity rather than throw; only NaN
                    // is filtered below.
                    try { value = prop.Value.Value<float>(); }
                    catch (Exception) { warnings.Add($"Награда '{id}': бонус '{prop.Name}' не является допустимым числом, пропущена"); return null; }

                    if (float.IsNaN(value))
                    {
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' не является допустимым числом, пропущена");
                        return null;
                    }

                    // Уровень инструмента и число прыжков — целые числа: запись с дробью
                    // отклоняется как испорченная.
                    if ((prop.Name == "toolTier" || prop.Name == "doubleJump") && value != (float)Math.Floor(value))
                    {
                        warnings.Add($"Награда '{id}': бонус '{prop.Name}' должен быть целым числом, пропущена");
                        return null;
                    }

                    // Range limits are not applied here; limits.Clamp at construction clamps the
                    // collected bonuses.
                    if (!bonuses.TrySet(prop.Name, value))
                    {
                        warnings.Add($"Награда '{id}': неизвестный бонус '{prop.Name}', пропущена");
                        return null;
                    }
                }
            }

            // Эффекты проверяются по списку разрешённых в limits.
            var add = new List<string>();
            var effectsToken = obj["effects"];
            if (effectsToken != null && effectsToken.Type != JTokenType.Null)
            {
                if (!(effectsToken is JArray arrE))
                {
                    // In tolerant mode a non-array effects value is ignored and the entry keeps an
                    // empty effect list.
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': effects должен быть массивом имён эффектов, пропущена");
                        return null;
                    }
                }
                else
                    ParseEffects(arrE, id, "effects", limits.AllowedEffects, "AllowedEffects", effectExists, ignoreUnknownBonuses, add, warnings);
            }

            // Ключи адреналина действуют только на украшения. На прочем предмете они отбрасываются
            // с предупреждением, не отвергая запись целиком.
            bool trinket = isTrinket == null || isTrinket(basePrefab);
            const string adrNotTrinket = "действует только на украшение, а basePrefab '{0}' не украшение — поле отброшено";
            if (!trinket)
            {
                // Threshold and duration come from the bonuses object parsed above, so this check
                // must come after the bonus loop.
                if (bonuses.AdrenalineThreshold != 0)
                {
                    warnings.Add($"Награда '{id}': adrenalineThreshold " + string.Format(adrNotTrinket, basePrefab));
                    bonuses.AdrenalineThreshold = 0;
                }
                if (bonuses.AdrenalineDuration != 0)
                {
                    warnings.Add($"Награда '{id}': adrenalineDuration " + string.Format(adrNotTrinket, basePrefab));
                    bonuses.AdrenalineDuration = 0;
                }
            }

            // Эффекты, выдаваемые при адреналине, и их длительность в секундах. Без списка
            // эффектов длительность не действует.
            var addAdr = new List<string>();
            var adrEffToken = obj["adrenalineEffects"];
            if (adrEffToken != null && adrEffToken.Type != JTokenType.Null)
            {
                // On a non-trinket the field is dropped with a warning whatever its type, even a
                // malformed value in strict mode.
                if (!trinket)
                    warnings.Add($"Награда '{id}': adrenalineEffects " + string.Format(adrNotTrinket, basePrefab));
                else if (!(adrEffToken is JArray arrEA))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': adrenalineEffects должен быть массивом имён эффектов, пропущена");
                        return null;
                    }
                }
                else
                    ParseEffects(arrEA, id, "adrenalineEffects", limits.AllowedAdrenalineEffects, "AllowedAdrenalineEffects", effectExists, ignoreUnknownBonuses, addAdr, warnings);
            }

            float adrDur = 0f;
            var adrDurToken = obj["adrenalineEffectDuration"];
            if (adrDurToken != null && adrDurToken.Type != JTokenType.Null)
            {
                if (!trinket)
                    warnings.Add($"Награда '{id}': adrenalineEffectDuration " + string.Format(adrNotTrinket, basePrefab));
                else if (!TryReadNumber(adrDurToken, out float aed))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': adrenalineEffectDuration должен быть числом секунд, пропущена");
                        return null;
                    }
                }
                else
                {
                    adrDur = limits.ClampAdrenalineEffectDuration(aed, id, warnings);
                    // Must follow adrenalineEffects parsing, since it reads addAdr; in tolerant
                    // mode a duration with no effects is kept.
                    if (adrDur > 0 && addAdr.Count == 0 && !ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': adrenalineEffectDuration не действует без adrenalineEffects, отброшено");
                        adrDur = 0;
                    }
                }
            }

            bool noRepair = false;
            var noRepairToken = obj["noRepair"];
            if (noRepairToken != null && noRepairToken.Type != JTokenType.Null)
            {
                if (noRepairToken.Type == JTokenType.Boolean)
                    noRepair = noRepairToken.Value<bool>();
                else if (!ignoreUnknownBonuses)
                {
                    warnings.Add($"Награда '{id}': noRepair должен быть true или false, пропущена");
                    return null;
                }
            }

            bool indestructible = false;
            var indestructibleToken = obj["indestructible"];
            if (indestructibleToken != null && indestructibleToken.Type != JTokenType.Null)
            {
                if (indestructibleToken.Type == JTokenType.Boolean)
                    indestructible = indestructibleToken.Value<bool>();
                else if (!ignoreUnknownBonuses)
                {
                    warnings.Add($"Награда '{id}': indestructible должен быть true или false, пропущена");
                    return null;
                }
            }

            DeathFate onDeath = DeathFate.Keep;
            var deathToken = obj["onDeath"];
            if (deathToken != null && deathToken.Type != JTokenType.Null)
            {
                string deathRaw = deathToken.Type == JTokenType.String ? deathToken.Value<string>() : null;
                if (!DeathFates.TryParse(deathRaw, out onDeath))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': onDeath '{deathToken}' не распознан (допустимы keep, drop, destroy), пропущена");
                        return null;
                    }
                    // In tolerant mode an unreadable onDeath becomes Drop, not the Keep default.
                    onDeath = DeathFate.Drop;
                }
            }

            // Заклинание посоха: действует только на посох с одиночным выстрелом, на прочем
            // предмете поле отбрасывается с предупреждением.
            var spell = DvergrSpell.None;
            var spellToken = obj["spell"];
            if (spellToken != null && spellToken.Type != JTokenType.Null)
            {
                string spellRaw = spellToken.Type == JTokenType.String ? spellToken.Value<string>() : null;
                // In tolerant mode an unknown spell name leaves spell as whatever TryParse wrote
                // to it.
                if (!DvergrSpells.TryParse(spellRaw, out spell))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': spell '{spellToken}' не распознан (допустимы icebolt, nova, power, heal, fireball, firestorm), пропущена");
                        return null;
                    }
                }
                else if (isSpellBase != null && !isSpellBase(basePrefab))
                {
                    warnings.Add($"Награда '{id}': spell действует только на посох с одиночным выстрелом " +
                                 $"(магия стихий или крови), а basePrefab '{basePrefab}' не такой — поле отброшено");
                    spell = DvergrSpell.None;
                }
            }

            // Возврат в руку после броска: только для метательного оружия, на прочих предметах
            // поле отбрасывается с предупреждением.
            bool returnToHand = false;
            var returnToken = obj["returnToHand"];
            if (returnToken != null && returnToken.Type != JTokenType.Null)
            {
                if (returnToken.Type == JTokenType.Boolean)
                {
                    returnToHand = returnToken.Value<bool>();
                    // Only a true value is checked against the base; false is always kept.
                    if (returnToHand && isThrowBase != null && !isThrowBase(basePrefab))
                    {
                        warnings.Add($"Награда '{id}': returnToHand действует только на метательное оружие " +
                                     $"(копьё), а basePrefab '{basePrefab}' не бросается — поле отброшено");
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
            var oneHandedToken = obj["oneHanded"];
            if (oneHandedToken != null && oneHandedToken.Type != JTokenType.Null)
            {
                if (oneHandedToken.Type == JTokenType.Boolean)
                {
                    oneHanded = oneHandedToken.Value<bool>();
                    if (oneHanded && isTwoHandedBase != null && !isTwoHandedBase(basePrefab))
                    {
                        warnings.Add($"Награда '{id}': oneHanded действует только на двуручный меч, а basePrefab " +
                                     $"'{basePrefab}' не такой — поле отброшено");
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
            var dualToken = obj["dual"];
            if (dualToken != null && dualToken.Type != JTokenType.Null)
            {
                if (dualToken.Type == JTokenType.Boolean)
                {
                    dual = dualToken.Value<bool>();
                    if (dual && isDualBase != null && !isDualBase(basePrefab))
                    {
                        warnings.Add($"Награда '{id}': dual действует только на одноручный меч или топор, " +
                                     $"а basePrefab '{basePrefab}' не такой — поле отброшено");
                        dual = false;
                    }
                }
                else if (!ignoreUnknownBonuses)
                {
                    warnings.Add($"Награда '{id}': dual должен быть true или false, пропущена");
                    return null;
                }
            }

            // Both checks above may already have reset their flag, so this only rejects when both
            // survived for their base.
            if (dual && oneHanded)
            {
                warnings.Add($"Награда '{id}': dual и oneHanded вместе не имеют смысла, пропущена");
                return null;
            }

            // Залповый выстрел лука и арбалета: неверное значение пропускает запись в строгом
            // режиме, на прочем оружии поле отбрасывается с предупреждением.
            int multishot = 1;
            var multiToken = obj["multishot"];
            if (multiToken != null && multiToken.Type != JTokenType.Null)
            {
                bool multiOk = multiToken.Type == JTokenType.Integer;
                long multiMs = 0;
                if (multiOk)
                {
                    try { multiMs = multiToken.Value<long>(); }
                    catch (OverflowException) { multiOk = false; }
                }
                // Zero, negative and above 7 are invalid; in tolerant mode the default of 1 stays.
                if (!multiOk || multiMs < 1 || multiMs > 7)
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': multishot должен быть целым числом от 1 до 7, пропущена");
                        return null;
                    }
                }
                else if (multiMs > 1 && isMultishotBase != null && !isMultishotBase(basePrefab))
                {
                    warnings.Add($"Награда '{id}': multishot действует только на лук или арбалет, а basePrefab " +
                                 $"'{basePrefab}' не такой — поле отброшено");
                }
                else
                    multishot = (int)multiMs;
            }

            // Шаг веера между стрелами выстрела, градусы.
            float multishotSpread = 4f;
            var spreadToken = obj["multishotSpread"];
            if (spreadToken != null && spreadToken.Type != JTokenType.Null)
            {
                bool spreadOk = spreadToken.Type == JTokenType.Integer || spreadToken.Type == JTokenType.Float;
                float spread = 0f;
                if (spreadOk)
                {
                    try { spread = spreadToken.Value<float>(); }
                    catch (OverflowException) { spreadOk = false; }
                }
                // Written negated so NaN and infinity also fail the 0 to 30 range test.
                if (!spreadOk || !(spread >= 0f && spread <= 30f))
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': multishotSpread должен быть числом от 0 до 30, пропущена");
                        return null;
                    }
                }
                else
                    multishotSpread = spread;
            }

            int stack = 1;
            var stackToken = obj["stack"];
            if (stackToken != null && stackToken.Type != JTokenType.Null)
            {
                bool stackOk = stackToken.Type == JTokenType.Integer;
                long s = 0;
                if (stackOk)
                {
                    try { s = stackToken.Value<long>(); }
                    catch (OverflowException) { stackOk = false; }
                }
                // Read again after the early peek; a stack that failed the plain-item branch there
                // is rejected here in strict mode, or left at 1 in tolerant mode.
                if (!stackOk || s < 1 || s > MaxStack)
                {
                    if (!ignoreUnknownBonuses)
                    {
                        warnings.Add($"Награда '{id}': stack должен быть целым числом от 1 до {MaxStack}, пропущена");
                        return null;
                    }
                }
                else
                    stack = (int)s;
            }

            // Bonuses are clamped last, after adrenaline fields were zeroed for non-trinkets, so
            // Clamp sees the final values.
            return new RewardDefinition(id, basePrefab, name, description, limits.Clamp(bonuses, id, warnings), quality, variant, add, addAdr, adrDur, noRepair, onDeath, indestructible, spell, returnToHand, stack, oneHanded, dual, multishot, multishotSpread);
        }

        /// <summary>
        /// resist: {'Slash': 'veryResistant', 'Fire': 'immune'} — тип урона и уровень сопротивления.
        /// </summary>
        private static bool ParseResist(JToken token, string id, RewardBonuses bonuses, bool tolerant, List<string> warnings)
        {
            // Explicit null counts as no resist map and keeps the entry.
            if (token.Type == JTokenType.Null) return true;

            if (!(token is JObject obj))
            {
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': бонус 'resist' должен быть объектом «тип урона: уровень», пропущена");
                return false;
            }

            foreach (var prop in obj.Properties())
            {
                string levelRaw = prop.Value.Type == JTokenType.String ? prop.Value.Value<string>() : null;
                bool typeOk = Resist.TryParseType(prop.Name, out var type);
                bool levelOk = Resist.TryParseLevel(levelRaw, out var level);
                // A bad pair is skipped on its own; the entry survives, unlike in addDamage.
                if (typeOk && levelOk)
                    bonuses.SetResist(type, level);
                else if (!tolerant)
                {
                    // Tolerant mode skips bad pairs without any warning.
                    if (!typeOk)
                        warnings.Add($"Награда '{id}': resist — неизвестный тип урона '{prop.Name}' " +
                                     $"(допустимы {string.Join(", ", Resist.TypeNames)}), запись пропущена");
                    else
                        warnings.Add($"Награда '{id}': resist {prop.Name} — неизвестный уровень '{prop.Value}' " +
                                     "(допустимы slightlyResistant, resistant, veryResistant, immune), запись пропущена");
                }
            }
            return true;
        }

        /// <summary>
        /// addDamage: {'Fire': 4, 'Lightning': 2} — добавочный урон стихией.
        /// </summary>
        private static bool ParseAddDamage(JToken token, string id, RewardBonuses bonuses, bool tolerant, List<string> warnings)
        {
            if (token.Type == JTokenType.Null) return true;

            if (!(token is JObject obj))
            {
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': бонус 'addDamage' должен быть объектом «стихия: число», пропущена");
                return false;
            }

            foreach (var prop in obj.Properties())
            {
                bool typeOk = ElementDamage.TryParse(prop.Name, out var element);
                bool valueOk = TryReadNumber(prop.Value, out float value);
                // A later duplicate element key in the object calls SetAddDamage again with its
                // own value.
                if (typeOk && valueOk)
                    bonuses.SetAddDamage(element, value);
                else if (!tolerant)
                {
                    string reason = !typeOk
                        ? $"addDamage — неизвестная стихия '{prop.Name}' (допустимы fire, frost, poison, lightning, spirit)"
                        : $"addDamage.{prop.Name} должен быть числом";
                    warnings.Add($"Награда '{id}': {reason}, пропущена");
                    // One bad element rejects the whole entry in strict mode, while resist and
                    // skill maps only drop the pair.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Карты навыков: {'Axes': 4, 'Spears': -1}. 'All' не принимается.
        /// </summary>
        private static bool ParseSkillMap(JToken token, string id, SkillBonus map, RewardBonuses bonuses, bool tolerant, List<string> warnings)
        {
            string mapName = RewardSkills.MapName(map);
            if (token.Type == JTokenType.Null) return true;

            if (!(token is JObject obj))
            {
                if (tolerant) return true;
                warnings.Add($"Награда '{id}': бонус '{mapName}' должен быть объектом «навык: число», пропущена");
                return false;
            }

            foreach (var prop in obj.Properties())
            {
                bool skillOk = RewardSkills.TryParse(prop.Name, out var skill);
                bool valueOk = TryReadNumber(prop.Value, out float value);
                if (skillOk && valueOk)
                    bonuses.SetSkill(map, skill, value);
                else if (!tolerant)
                {
                    // 'All' gets its own message, checked before skillOk; the pair is dropped and
                    // the entry kept.
                    string reason = prop.Name == "All"
                        ? $"{mapName} — навык 'All' не допускается" + (map == SkillBonus.Damage ? " (общий урон задаёт бонус 'damage')" : "")
                        : !skillOk
                            ? $"{mapName} — неизвестный навык '{prop.Name}' (допустимы {string.Join(", ", RewardSkills.Names)})"
                            : $"{mapName} {prop.Name} — значение '{prop.Value}' не является числом";
                    warnings.Add($"Награда '{id}': {reason}, запись пропущена");
                }
            }
            return true;
        }

        /// <summary>Число с дробью; NaN не принимается.</summary>
        private static bool TryReadNumber(JToken token, out float value)
        {
            value = 0f;
            if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) return false;
            try { value = token.Value<float>(); }
            catch (Exception) { return false; }
            // Infinity passes this check; only NaN is refused.
            return !float.IsNaN(value);
        }

        /// <summary>Имена эффектов из массива: повторы отбрасываются, в строгом режиме — только разрешённые и существующие.</summary>
        private static void ParseEffects(JArray arr, string id, string field, HashSet<string> allowed, string allowedName, Func<string, bool> effectExists, bool tolerant, List<string> into, List<string> warnings)
        {
            foreach (var token in arr)
            {
                string name = token.Type == JTokenType.String ? token.Value<string>() : null;
                if (string.IsNullOrEmpty(name))
                {
                    if (!tolerant) warnings.Add($"Награда '{id}': {field} — элемент '{token}' не является именем эффекта, пропущен");
                    continue;
                }
                // Duplicates are dropped before the allow list and existence checks, so a repeated
                // bad name warns only once per copy that reaches them.
                if (into.Contains(name)) continue;
                // In tolerant mode allow list and existence are not checked at all, so any
                // non-empty name is kept.
                if (!tolerant && allowed != null && !allowed.Contains(name))
                {
                    warnings.Add($"Награда '{id}': {field} — эффект '{name}' не входит в {allowedName}, пропущен");
                    continue;
                }
                // Existence is asked only after the allow list passes, so the delegate is never
                // called for a disallowed name.
                if (!tolerant && effectExists != null && !effectExists(name))
                {
                    warnings.Add($"Награда '{id}': {field} — эффект '{name}' не найден в ObjectDB, пропущен");
                    continue;
                }
                into.Add(name);
            }
        }
    }
}

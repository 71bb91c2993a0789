using System;
using System.IO;
using BepInEx;
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// Набор наград сервера, загружаемый из JSON-файла в каталоге конфигурации.
    /// </summary>
    internal static class ServerCatalog
    {
        /// <summary>
        /// Starts empty so readers such as ShipRewards.TryGet can call Count and TryGet before any
        /// load. Only a fully successful Reload replaces it.
        /// </summary>
        public static RewardCatalog Current { get; private set; } = RewardCatalog.Empty;

        public static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "elralix.EventRewards.rewards.json"); }
        }

        /// <summary>
        /// Загружает JSON каталога целиком: при любой ошибке остаётся прежний набор. Предметы
        /// проверяются по <see cref="ObjectDB"/>; на клиенте набор передаётся в RewardState.
        /// </summary>
        public static string Reload()
        {
            string json;
            try
            {
                // A missing file on a client is only logged as info and returns early. On a
                // dedicated server, or before ZNet exists, it goes through Fail and is logged as
                // an error.
                if (false == File.Exists(FilePath))
                {
                    string missing = $"Файл {FilePath} не найден, оставлен прежний набор ({Current.Count})";
                    // На клиенте отсутствие файла — обычное дело, это не ошибка.
                    if (ZNet.instance != null && false == ZNet.instance.IsDedicated())
                    {
                        Plugin.Log.LogInfo(missing);
                        return missing;
                    }
                    return Fail(missing);
                }
                json = File.ReadAllText(FilePath);
            }
            catch (Exception ex)
            {
                // Read errors also keep the previous set, because Current is assigned only after a
                // successful parse.
                return Fail($"Файл {FilePath} не прочитан: {ex.Message}; оставлен прежний набор ({Current.Count})");
            }

            // The checks are passed in as delegates so the Core parser needs no game types. Each
            // check reads ObjectDB or ZNetScene at call time, so the result depends on what is
            // loaded at that moment.
            ParseResult result = CatalogParser.Parse(
                json,
                PluginConfig.Limits(),
                IsValidBasePrefab,
                MaxQuality,
                VariantCount,
                false,
                EffectExists,
                IsTrinket,
                IsSpellBase,
                IsThrowBase,
                name => FindItemDrop(name) != null,
                IsTwoHandedSwordBase,
                IsDualBase,
                IsMultishotBase);
            // Warnings are logged even when the parse fails, before the error return below.
            foreach (var warning in result.Warnings)
            {
                Plugin.Log.LogWarning(warning);
            }
            if (false == result.Success)
            {
                // Only the first error is reported. Current is left untouched.
                return Fail(result.Errors[0] + $"; оставлен прежний набор ({Current.Count})");
            }

            Current = result.Catalog;
            // A dedicated server never pushes to RewardState. On that side ShipRewards.TryGet
            // reads ServerCatalog.Current directly.
            if (ZNet.instance != null && false == ZNet.instance.IsDedicated())
            {
                RewardState.SetCatalog(Current);
            }
            string ok = $"Загружено наград: {Current.Count}, предупреждений: {result.Warnings.Count}";
            Plugin.Log.LogInfo(ok);
            return ok;
        }

        private static string Fail(string message)
        {
            Plugin.Log.LogError(message);
            return message;
        }

        /// <summary>Сбросить каталог в пустой.</summary>
        internal static void Reset()
        {
            Current = RewardCatalog.Empty;
        }

        private static ItemDrop FindItemDrop(string name)
        {
            // Returns null when ObjectDB is not loaded yet. The type checks below treat that as
            // "no item".
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>База должна быть надеваемым предметом без стака; постройка — генератором щита,
        /// корабль — префабом с <see cref="Ship"/>. Без загруженной сцены постройки и корабли
        /// принимаются без проверки.</summary>
        private static bool IsValidBasePrefab(string name)
        {
            // Pieces and ships are handled before the ObjectDB lookup because they are scene
            // prefabs, not items. With no ZNetScene they are accepted unchecked.
            if (PieceReward.IsPiecePrefab(name))
            {
                GameObject pair = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                return ZNetScene.instance == null
                    || (pair != null && pair.GetComponent<ShieldGenerator>() != null);
            }

            if (ShipReward.IsShipPrefab(name))
            {
                GameObject shipPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                return ZNetScene.instance == null
                    || (shipPrefab != null && shipPrefab.GetComponent<Ship>() != null);
            }

            ItemDrop drop = FindItemDrop(name);
            // The stack size must be exactly 1, so stackable equipables are rejected.
            return drop != null
                && drop.m_itemData.IsEquipable()
                && drop.m_itemData.m_shared.m_maxStackSize == 1;
        }

        /// <summary>
        /// Число применимых к предмету вариантов. <c>m_variants</c> — счётчик, в игре сравнивается
        /// только на <c>&gt; 1</c>, и индекс уходит в <c>m_icons[variant]</c>, поэтому ограничение —
        /// меньшее из счётчика и реального числа иконок.
        /// </summary>
        private static int VariantCount(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                return 0;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            int declared = shared.m_variants;
            // A declared count of 0 or 1 both give one usable variant. An unknown item gives 0.
            if (declared <= 1)
            {
                return 1;
            }
            int icons = shared.m_icons != null ? shared.m_icons.Length : 0;
            // Example: 4 declared and 3 icons give 3. A missing or empty icon array leaves the
            // declared 4.
            return icons > 0 ? Math.Min(declared, icons) : declared;
        }

        /// <summary>База должна быть безделушкой (Trinket).</summary>
        private static bool IsTrinket(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            return drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>База должна быть заклинанием: навык стихийной или кровавой магии, одиночный
        /// снаряд без зацикленной атаки и без <see cref="SpawnAbility"/>. Без загруженного
        /// <see cref="ObjectDB"/> проверка пропускается.</summary>
        private static bool IsSpellBase(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                // A missing item fails only while ObjectDB is loaded. Without ObjectDB every name
                // passes, and the checks below follow the same rule.
                return ObjectDB.instance == null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (shared.m_skillType != Skills.SkillType.ElementalMagic
                && shared.m_skillType != Skills.SkillType.BloodMagic)
            {
                return false;
            }
            Attack attack = shared.m_attack;
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile || attack.m_loopingAttack)
            {
                return false;
            }
            // Requires exactly one burst and a projectile prefab to inspect for SpawnAbility.
            if (attack.m_projectileBursts != 1 || attack.m_attackProjectile == null)
            {
                return false;
            }
            return attack.m_attackProjectile.GetComponent<SpawnAbility>() == null;
        }

        /// <summary>База должна быть метательным оружием: основная или вторая атака бросает сам
        /// предмет, и снаряд возвращает его при попадании.</summary>
        private static bool IsThrowBase(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                return ObjectDB.instance == null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            return IsThrowAttack(shared.m_attack) || IsThrowAttack(shared.m_secondaryAttack);
        }

        /// <summary>База должна быть двуручным мечом.</summary>
        private static bool IsTwoHandedSwordBase(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                return ObjectDB.instance == null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && shared.m_skillType == Skills.SkillType.Swords;
        }

        /// <summary>База должна быть одноручным мечом или топором.</summary>
        private static bool IsDualBase(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                return ObjectDB.instance == null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                && (shared.m_skillType == Skills.SkillType.Swords || shared.m_skillType == Skills.SkillType.Axes);
        }

        /// <summary>База должна быть луком или арбалетом с боеприпасами и атакой снарядом.</summary>
        private static bool IsMultishotBase(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                return ObjectDB.instance == null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
            {
                return false;
            }
            if (shared.m_skillType != Skills.SkillType.Bows && shared.m_skillType != Skills.SkillType.Crossbows)
            {
                return false;
            }
            if (string.IsNullOrEmpty(shared.m_ammoType) || shared.m_attack == null)
            {
                return false;
            }
            return shared.m_attack.m_attackType == Attack.AttackType.Projectile;
        }

        private static bool IsThrowAttack(Attack attack)
        {
            // A throw attack must consume the item itself, and its projectile must put the item
            // back on hit.
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile || attack.m_consumeItem == false)
            {
                return false;
            }
            Projectile projectile = attack.m_attackProjectile != null ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
            return projectile != null && projectile.m_respawnItemOnHit;
        }

        private static bool EffectExists(string name)
        {
            // Effects are looked up by the stable hash of the name. Unlike the base checks, this
            // returns false when ObjectDB is absent.
            return ObjectDB.instance != null
                && ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) != null;
        }

        /// <summary>Потолок качества: базовый максимум плюс надбавка из конфига.</summary>
        private static int MaxQuality(string name)
        {
            ItemDrop drop = FindItemDrop(name);
            if (drop == null)
            {
                return 0;
            }
            int baseMax = drop.m_itemData.m_shared.m_maxQuality;
            // Items with a base maximum of 0 or 1 get no raise.
            if (baseMax <= 1)
            {
                return baseMax;
            }
            // Example: base 4 with a raise of 2 gives 6. The sum never exceeds ushort.MaxValue
            // (65535).
            int above = PluginConfig.MaxQualityAboveBase.Value;
            // Отрицательная надбавка снимает ограничение: потолок — ushort.MaxValue.
            return above < 0 ? ushort.MaxValue : Math.Min(ushort.MaxValue, baseMax + above);
        }
    }
}

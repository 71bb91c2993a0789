using System;
using System.IO;
using BepInEx;
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// The reward catalog held by the server. It loads <see cref="FilePath"/>
    /// through the shared catalog parser, under the server's own effective
    /// bonus ceilings, and keeps the result as the server's catalog.
    ///
    /// <para>A file that is missing, unreadable or invalid keeps the previous
    /// set and is reported, never substituted with empty.</para>
    /// </summary>
    internal static class ServerCatalog
    {
        /// <summary>The catalog file in the BepInEx config folder.</summary>
        public static string FilePath => Path.Combine(Paths.ConfigPath, "elralix.EventRewards.rewards.json");

        /// <summary>
        /// Starts empty until the first successful Reload, so readers such as ShipRewards.TryGet can
        /// call Count and TryGet before any load. After that it is only ever replaced by a
        /// fully parsed catalog, never by a partial one.
        /// </summary>
        public static RewardCatalog Current { get; private set; } = RewardCatalog.Empty;

        /// <summary>(Re)loads the file if it exists. Returns a one-line status
        /// for a console print; any failure is logged and reported rather than
        /// thrown, so a hand-edited file cannot take a server down.</summary>
        public static string Reload()
        {
            string json;
            try
            {
                // On a listen host or client, a missing file is only informational. On a dedicated
                // server, or before ZNet exists, it is logged as an error.
                if (!File.Exists(FilePath))
                {
                    string msg = $"Файл {FilePath} не найден, оставлен прежний набор ({Current.Count})";
                    if (ZNet.instance != null && !ZNet.instance.IsDedicated())
                    {
                        Plugin.Log.LogInfo(msg);
                        return msg;
                    }
                    return Fail(msg);
                }
                json = File.ReadAllText(FilePath);
            }
            catch (Exception e)
            {
                // Any read failure is turned into a status line, and Current is left unchanged.
                return Fail($"Файл {FilePath} не прочитан: {e.Message}; оставлен прежний набор ({Current.Count})");
            }

            // The ceilings are read from config on every reload, so edited limits take effect on
            // the next Reload.
            BonusLimits limits = PluginConfig.Limits();
            bool strict = false;
            // The checks are passed in as delegates so the Core parser needs no game types.
            // The resolvers check names against live game data. Several of them answer true while
            // ObjectDB is not loaded, so a load before the world exists accepts those entries
            // instead of rejecting them.
            ParseResult result = CatalogParser.Parse(json, limits,
                IsValidBasePrefab, MaxQuality, VariantCount, strict, EffectExists,
                IsTrinket, IsSpellBase, IsThrowBase, name => FindItemDrop(name) != null,
                IsTwoHandedSwordBase, IsDualBase, IsMultishotBase, IsShockBase, IsThunderclapBase, IsLookBase);

            // Warnings are logged even when the parse fails, so every issue shows up alongside the
            // first error.
            foreach (string warning in result.Warnings)
                Plugin.Log.LogWarning(warning);
            // Only the first error is returned, and the previous catalog stays in force.
            if (!result.Success)
                return Fail(result.Errors[0] + $"; оставлен прежний набор ({Current.Count})");

            Current = result.Catalog;
            // RewardState is fed only on a non-dedicated instance. A dedicated server reads
            // Current directly (see ShipRewards.TryGet).
            if (ZNet.instance != null && !ZNet.instance.IsDedicated())
                RewardState.SetCatalog(Current);
            string status = $"Загружено наград: {Current.Count}, предупреждений: {result.Warnings.Count}";
            Plugin.Log.LogInfo(status);
            return status;
        }

        private static string Fail(string message)
        {
            Plugin.Log.LogError(message);
            return message;
        }

        /// <summary>Resets the catalog to empty.</summary>
        internal static void Reset() => Current = RewardCatalog.Empty;

        // ---------------- vanilla-object resolvers ----------------

        private static ItemDrop FindItemDrop(string name)
        {
            // Null while ObjectDB is not loaded, for an unknown name, or for a prefab without
            // ItemDrop.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>A base_prefab must resolve to a real piece, a real ship or
        /// real single-stack equipment.</summary>
        private static bool IsValidBasePrefab(string name)
        {
            // Pieces and ships are handled before the ObjectDB lookup because they are scene
            // prefabs, not items.
            // Pieces are tested before ships and items. Without ZNetScene, a piece or ship name
            // passes on the name test alone; once loaded, a piece must carry a ShieldGenerator.
            if (PieceReward.IsPiecePrefab(name))
            {
                GameObject piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                return ZNetScene.instance == null ||
                       (piece != null && piece.GetComponent<ShieldGenerator>() != null);
            }
            if (ShipReward.IsShipPrefab(name))
            {
                GameObject ship = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                return ZNetScene.instance == null ||
                       (ship != null && ship.GetComponent<Ship>() != null);
            }
            // Equipment must be equipable and must not stack, so its max stack is exactly 1.
            ItemDrop item = FindItemDrop(name);
            return item != null && item.m_itemData.IsEquipable() &&
                   item.m_itemData.m_shared.m_maxStackSize == 1;
        }

        /// <summary>Variants the game itself offers for the item.
        /// Pieces and ships have no equipment variant model. <c>m_variants</c> is a count the
        /// game only compares with <c>&gt; 1</c>, and the index goes into <c>m_icons[variant]</c>,
        /// so the limit is the smaller of the count and the real number of icons.</summary>
        private static int VariantCount(string name)
        {
            ItemDrop item = FindItemDrop(name);
            // An unknown item, and so every piece and ship, reports zero variants.
            if (item == null) return 0;

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            int variants = shared.m_variants;
            // Zero or one variant both count as a single variant.
            if (variants <= 1) return 1;
            // min(m_variants, m_icons.Length); without icons the variant count stands.
            int icons = shared.m_icons != null ? shared.m_icons.Length : 0;
            // 4 variants with 3 icons gives 3; 4 variants with no icons gives 4.
            return icons <= 0 ? variants : Math.Min(variants, icons);
        }

        /// <summary>The game's trinket definition (ItemType.Trinket).</summary>
        private static bool IsTrinket(string name)
        {
            ItemDrop item = FindItemDrop(name);
            return item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>Magic-skill weapon with a plain single-projectile primary
        /// attack. Returns true (valid) when the object database is not yet loaded.</summary>
        private static bool IsSpellBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            // An unresolved name is valid only before ObjectDB exists. Once it is loaded, an
            // unknown name fails.
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            Attack attack = shared.m_attack;
            if (shared.m_skillType != Skills.SkillType.ElementalMagic &&
                shared.m_skillType != Skills.SkillType.BloodMagic) return false;
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile ||
                attack.m_loopingAttack) return false;
            // Exactly one burst, and the attack must name a projectile prefab.
            if (attack.m_projectileBursts != 1 || attack.m_attackProjectile == null) return false;
            // A projectile that carries a SpawnAbility does not qualify.
            return attack.m_attackProjectile.GetComponent<SpawnAbility>() == null;
        }

        /// <summary>Thrown weapon: a primary or secondary attack whose projectile
        /// respawns its item. Returns true (valid) when the object database is
        /// not yet loaded.</summary>
        private static bool IsThrowBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            return IsThrowAttack(shared.m_attack) || IsThrowAttack(shared.m_secondaryAttack);
        }

        /// <summary>Two-handed weapon of the Sword skill.</summary>
        private static bool IsTwoHandedSwordBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                   shared.m_skillType == Skills.SkillType.Swords;
        }

        /// <summary>Dual weapon: a one-handed weapon of the Sword or Axe skill.</summary>
        private static bool IsDualBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return false;
            return shared.m_skillType == Skills.SkillType.Swords ||
                   shared.m_skillType == Skills.SkillType.Axes;
        }

        /// <summary>A ranged weapon that can fire several projectiles: a bow-type
        /// item of the Bow or Crossbow skill with an ammo type and a Projectile
        /// primary attack.</summary>
        private static bool IsMultishotBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // An ammo type is required, so a bow-type item without ammo is rejected.
            bool bowClass = shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                            (shared.m_skillType == Skills.SkillType.Bows ||
                             shared.m_skillType == Skills.SkillType.Crossbows) &&
                            !string.IsNullOrEmpty(shared.m_ammoType);
            return bowClass &&
                   shared.m_attack != null && shared.m_attack.m_attackType == Attack.AttackType.Projectile;
        }

        /// <summary>A two-handed weapon whose primary attack is an animated area
        /// attack. Returns true (valid) when the object database is not yet loaded.</summary>
        private static bool IsShockBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                   shared.m_attack != null &&
                   shared.m_attack.m_attackType == Attack.AttackType.Area &&
                   !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation);
        }

        /// <summary>A shock base without a secondary attack of its own, which
        /// leaves the secondary slot free for the cast.</summary>
        private static bool IsThunderclapBase(string name)
        {
            // If the item is still unresolved below, IsShockBase already accepted it because
            // ObjectDB is not loaded.
            if (!IsShockBase(name)) return false;
            ItemDrop item = FindItemDrop(name);
            if (item == null) return true;
            Attack secondary = item.m_itemData.m_shared.m_secondaryAttack;
            // A secondary attack with no animation counts as no secondary attack.
            return secondary == null || string.IsNullOrEmpty(secondary.m_attackAnimation);
        }

        /// <summary>Armour that carries a look: helmet, chest or legs.</summary>
        private static bool IsLookBase(string name)
        {
            ItemDrop item = FindItemDrop(name);
            if (item == null) return ObjectDB.instance == null;
            ItemDrop.ItemData.ItemType type = item.m_itemData.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Helmet ||
                   type == ItemDrop.ItemData.ItemType.Chest ||
                   type == ItemDrop.ItemData.ItemType.Legs;
        }

        /// <summary>A Projectile attack that consumes its item and whose
        /// Projectile has m_respawnItemOnHit.</summary>
        private static bool IsThrowAttack(Attack attack)
        {
            // The attack must consume the item it throws.
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile ||
                !attack.m_consumeItem) return false;
            Projectile p = attack.m_attackProjectile != null
                ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
            return p != null && p.m_respawnItemOnHit;
        }

        private static bool EffectExists(string name)
        {
            // Status effects are looked up by the stable hash of the name. Unlike the base checks,
            // this is false while ObjectDB is not loaded.
            return ObjectDB.instance != null &&
                   ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name)) != null;
        }

        /// <summary>Quality ceiling: the base maximum plus the raise from the config.</summary>
        private static int MaxQuality(string name)
        {
            ItemDrop item = FindItemDrop(name);
            // An unknown item has max quality 0.
            if (item == null) return 0;

            int quality = item.m_itemData.m_shared.m_maxQuality;
            // Quality 0 or 1 is returned as is; the config setting never raises it.
            if (quality <= 1) return quality; // level-less equipment
            int above = PluginConfig.MaxQualityAboveBase.Value;
            // A negative setting means no extra limit beyond 65535. For example, max quality 4
            // with a setting of 2 gives 6.
            return above < 0 ? 65535 : Math.Min(65535, quality + above);
        }
    }
}

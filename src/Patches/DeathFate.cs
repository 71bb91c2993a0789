/*
 * Removes reward items from the local player's inventory list just before CreateTombStone, so
 * vanilla cannot move them into the grave. Afterwards each item goes back to its cell, is laid on
 * top, is left in the tombstone, or is destroyed. The order matters: the OnDeath prefix increments
 * InOnDeath and the CreateTombStone prefix calls Take. The TombStone.Setup postfix records Grave
 * while items are held, and the CreateTombStone finalizer calls Restore even if vanilla throws.
 * InOnDeath tells a real death apart from other CreateTombStone calls, and the keep-equipment
 * world key changes which fates apply.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;

namespace EventRewards.Patches
{
    // DeathFate — судьба наград при смерти: плагин забирает их из инвентаря до того, как ваниль
    // сложит его в надгробие, и после возвращает на место, оставляет в надгробии или уничтожает.

    internal static class DeathFatePatch
    {
        /// <summary>
        /// Holds the taken items, each with its fate and equipped flag, between Take and Restore; a
        /// non-empty keeper means a take is in progress.
        /// </summary>
        private static readonly DeathKeeper<ItemDrop.ItemData>
            Keeper = new DeathKeeper<ItemDrop.ItemData>();

        /// <summary>Inventory.m_inventory — список предметов инвентаря.</summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>>
            Items = ItemsRef();

        /// <summary>
        /// Looked up by reflection and invoked with ?., so a missing method skips the notification.
        /// </summary>
        private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed",
            new[] { typeof(bool), typeof(bool) });

        /// <summary>Надгробие текущей смерти; null — его нет.</summary>
        internal static TombStone Grave;

        /// <summary>Сколько раз локальный игрок сейчас внутри Player.OnDeath.</summary>
        internal static int InOnDeath;

        /// <summary>Сообщение игроку об утрате награды.</summary>
        internal const string LocalMessage = "Хель забрала «{reward}». Боги смеются — вставай, викинг!";

        /// <summary>
        /// Read by the TombStone.Setup postfix to decide whether to remember the grave.
        /// </summary>
        internal static bool Holding => Keeper.Count > 0;

        // Hidden* — приватные поля Humanoid, есть не во всех версиях игры.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            HiddenRight = HiddenRef("m_hiddenRightItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            HiddenLeft = HiddenRef("m_hiddenLeftItem");

        /// <summary>
        /// Returns null instead of throwing, so IsHidden simply ignores a field that is missing.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRef(string field)
        {
            try { return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(field); }
            catch (Exception e) { Plugin.Log.LogWarning($"onDeath: поле Humanoid.{field} не найдено: {e.Message}"); return null; }
        }

        /// <summary>Спрятанный предмет правой или левой руки.</summary>
        private static bool IsHidden(Player player, ItemDrop.ItemData item)
            => (HiddenRight != null && HiddenRight(player) == item)
             || (HiddenLeft  != null && HiddenLeft(player) == item);

        /// <summary>
        /// Returns null when the field is missing, and Take then does nothing.
        /// </summary>
        private static AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> ItemsRef()
        {
            try
            {
                return AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"onDeath: поле Inventory.m_inventory не найдено, свойство не действует: {e.Message}");
                return null;
            }
        }

        /// <summary>Забрать награды ДО того, как ваниль положит всё в надгробие.</summary>
        internal static bool Take(Player player)
        {
            // Only the local player is handled, and only when the inventory field was found.
            if (Items == null || player == null || player != Player.m_localPlayer) return false;
            // A second Take while items are still held is refused, so held entries are never
            // overwritten.
            if (Keeper.Count > 0) return false;
            if (!PluginConfig.Enabled.Value) return false;
            if (RewardState.Catalog.Count == 0) return false;

            // A real death needs both conditions: running inside Player.OnDeath and the player
            // already dead.
            var realDeath = InOnDeath > 0 && player.IsDead();
            var world = ZoneSystem.instance;
            var keepInventory = world != null && world.GetGlobalKey(GlobalKeys.DeathKeepEquip);
            // With the keep-equipment world key and no real death, nothing is taken and vanilla
            // proceeds alone.
            if (keepInventory && !realDeath) return false;

            // Cleared so a grave from an earlier death is not reused; the Setup postfix fills it
            // in.
            Grave = null;
            try
            {
                Keeper.Take(Items(player.GetInventory()),
                    item =>
                    {
                        // Items that are not rewards get Drop; DeathFates.Effective then adjusts
                        // the fate for a real or non-real death.
                        var fate = DeathFates.Effective(RewardState.TryGetReward(item, out var d) ? d.OnDeath : DeathFate.Drop, realDeath);
                        // Under the keep-equipment key a Keep fate becomes Drop, and other fates
                        // pass through unchanged.
                        return !keepInventory || fate != DeathFate.Keep ? fate : DeathFate.Drop;
                    },
                    // equipped-флаг может быть уже снят — смотрим ещё IsItemEquiped и спрятанные предметы.
                    item => item.m_equipped || player.IsItemEquiped(item) || IsHidden(player, item));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"onDeath: не удалось отложить награды, возвращаю их сразу: {e}");
                // On failure, whatever was already taken is put back at once, and false keeps the
                // finalizer from restoring a second time.
                Restore(player);
                return false;
            }
            // Отложенное возвращает Finalizer CreateTombStone — даже когда ваниль бросит исключение.
            return Keeper.Count > 0;
        }

        /// <summary>Верни отложенное: на свою ячейку, поверх, в надгробие — или уничтожь.</summary>
        internal static void Restore(Player player)
        {
            if (Keeper.Count == 0) return;

            var inventory = player.GetInventory();
            var list = Items(inventory);
            // Death state is captured once and passed to every PutBack to decide equipping.
            var dead = player.IsDead();
            var held = Keeper.Count;

            // Keeper.Restore tries PutBack and Destroy for each entry and returns how many were
            // lost, so held minus lost were kept.
            var lost = Keeper.Restore(
                entry => PutBack(player, inventory, list, entry, dead),
                entry => Destroy(player, entry),
                list, e => Plugin.Log.LogError($"onDeath: ошибка при возврате награды: {e}"));
            Grave = null;

            // The list was edited directly, so Inventory.Changed is raised by hand.
            try { Changed?.Invoke(inventory, new object[] { false, false }); }
            catch (Exception e) { Plugin.Log.LogError($"onDeath: Inventory.Changed: {e}"); }
            // Marks reward state dirty because the set of carried rewards may have changed.
            RewardState.MarkDirty();
            Plugin.Log.LogInfo($"onDeath: не выпало при смерти наград: {held - lost}, пропало: {lost}");
        }

        /// <summary>Пропала: снимается с экипировки, игрок получает сообщение, утрата уходит по сети.</summary>
        private static bool Destroy(Player player, DeathKeeper<ItemDrop.ItemData>.Entry entry)
        {
            var item = entry.Item;
            // Unequipped without equip effects, and the flag is cleared explicitly as well.
            player.UnequipItem(item, triggerEquipEffects: false);
            item.m_equipped = false;

            // An item without an id is logged as "?", and its shared name is used when the catalog
            // has no entry.
            var id = RewardTag.GetId(item.m_customData) ?? "?";
            var name = RewardState.Catalog.TryGet(id, out var reward) ? reward.Name : item.m_shared.m_name;
            Plugin.Log.LogInfo($"onDeath: награда {id} ({item.m_shared.m_name}) пропала при смерти");

            // Message and network report share one try, so a failure in either still lets the loss
            // count as handled.
            try { player.Message(MessageHud.MessageType.TopLeft, RewardLoss.FormatMessage(LocalMessage, "", name)); RewardNetwork.ReportRewardLost(id); }
            catch (Exception e) { Plugin.Log.LogError($"onDeath: сообщение об утрате {id}: {e}"); }
            return true;
        }

        /// <summary>Ячейка свободна — туда; занята — поверх; в надгробие, если так решит DeathFates.Place.</summary>
        private static bool PutBack(Player player, Inventory inventory, List<ItemDrop.ItemData> list, DeathKeeper<ItemDrop.ItemData>.Entry entry, bool dead)
        {
            var item = entry.Item;
            var at = item.m_gridPos;
            // A grid position outside the inventory bounds counts as having no cell.
            var cell = at.x >= 0 && at.y >= 0 && at.x < inventory.GetWidth() && at.y < inventory.GetHeight();
            var free = cell && inventory.GetItemAt(at.x, at.y) == null;
            // Null when there is no grave or it has no container, and DeathFates.Place is told so.
            var inTombstone = Grave != null ? Grave.GetComponent<Container>()?.GetInventory() : null;
            var placement = DeathFates.Place(free, inTombstone != null);

            var ok = false;
            if (placement == KeepPlacement.Tombstone)
            {
                item.m_equipped = false;
                try { inTombstone.AddItem(item); }
                catch (Exception e) { Plugin.Log.LogError($"onDeath: надгробие: {e}"); }
                // Success is checked with ContainsItem rather than trusting AddItem.
                ok = inTombstone.ContainsItem(item);
                if (ok) Plugin.Log.LogWarning($"onDeath: нет места в инвентаре, награда {item.m_shared.m_name} оставлена в надгробии");
                else placement = KeepPlacement.Forced;              // надгробие не приняло — возвращаем в инвентарь поверх
            }

            if (placement == KeepPlacement.Original || placement == KeepPlacement.Forced)
            {
                if (placement == KeepPlacement.Forced)
                    Plugin.Log.LogWarning($"onDeath: ячейка {at} занята, награда {item.m_shared.m_name} возвращена поверх");
                // The Contains check avoids a duplicate entry; the item keeps its m_gridPos, so a
                // Forced item can overlap the occupant of that cell.
                if (!list.Contains(item)) list.Add(item);           // gridPos сохранился
                ok = true;
            }

            try
            {
                // Chooses the equip action from the old flag, the current equip state, presence in
                // the list and death.
                switch (DeathFates.Equip(entry.WasEquipped, player.IsItemEquiped(item), list.Contains(item), dead))
                {
                    case KeepEquip.MarkEquipped: item.m_equipped = true; break;
                    case KeepEquip.Equip:
                        // If equipping fails, the item is left unmarked rather than flagged as
                        // equipped.
                        if (!player.EquipItem(item, triggerEquipEffects: false))
                            item.m_equipped = false;
                        break;
                    case KeepEquip.Unmark: item.m_equipped = false; break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"onDeath: экипировка {item.m_shared.m_name}: {e}"); }
            // False means neither the tombstone nor the inventory received the item.
            return ok;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class DeathFateOnDeathPatch
    {
        /// <summary>
        /// First and Last priorities let the counter span every other patch on OnDeath.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, out bool __state)
        {
            // __state records whether this call incremented, so the finalizer decrements only its
            // own increment.
            __state = __instance != null && __instance == Player.m_localPlayer;
            if (__state) DeathFatePatch.InOnDeath++;
        }

        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            // The positive check keeps the counter from going below zero.
            if (__state && DeathFatePatch.InOnDeath > 0) DeathFatePatch.InOnDeath--;
            // Returning the incoming exception leaves vanilla's error behaviour unchanged.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class DeathFateCreateTombStonePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = false;
            // An exception from Take is logged and __state stays false, so the finalizer restores
            // nothing.
            try { __state = DeathFatePatch.Take(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"onDeath: {e}"); }
        }

        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Player __instance, bool __state, Exception __exception)
        {
            // Runs even when CreateTombStone throws, so taken rewards are not left in the keeper.
            if (__state) try { DeathFatePatch.Restore(__instance); } catch (Exception e) { Plugin.Log.LogError($"onDeath: {e}"); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
    internal static class DeathFateTombStoneSetupPatch
    {
        // Запоминает надгробие, пока награды отложены, — туда может вернуться то, чему нет места.
        private static void Postfix(TombStone __instance)
        {
            // Only recorded while rewards are held, which ties the grave to the current death.
            try { if (DeathFatePatch.Holding) DeathFatePatch.Grave = __instance; }
            catch (Exception e) { Plugin.Log.LogError($"onDeath: {e.Message}"); }
        }
    }
}

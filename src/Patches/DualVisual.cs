using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// The owner of the character marks the dual-wield weapon it holds (or has hidden) in the
    /// character's ZDO, so every client can draw the second weapon.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class DualMarkPatch
    {
        /// <summary>
        /// Only the owner writes the ZDO; ragdolls and invalid views are skipped so a dead body
        /// never overwrites the mark.
        /// </summary>
        private static void Postfix(
            Humanoid __instance,
            bool isRagdoll,
            ItemDrop.ItemData ___m_rightItem,
            ItemDrop.ItemData ___m_hiddenRightItem,
            ZNetView ___m_nview)
        {
            if (isRagdoll || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;

            var zdo = ___m_nview.GetZDO();
            // The drawn weapon wins over the hidden one; with neither the mark goes back to zero.
            var item = DualWield.Applies(___m_rightItem) ? ___m_rightItem
                : DualWield.Applies(___m_hiddenRightItem) ? ___m_hiddenRightItem : null;

            // The stable hash of the prefab name, the same hash the visuals use.
            var hash = item != null && item.m_dropPrefab != null
                ? item.m_dropPrefab.name.GetStableHashCode()
                : 0;

            // Writing only on a change spares a ZDO update on every SetupVisEquipment.
            if (zdo.GetInt(DualWield.ZdoKey) != hash)
                zdo.Set(DualWield.ZdoKey, hash);
        }
    }

    /// <summary>
    /// The second weapon next to the first: one attached copy in the left hand and one on the back,
    /// kept as a component on the character's own object and only touched on a change.
    /// </summary>
    internal sealed class DualLeftVisual : MonoBehaviour
    {
        /// <summary>
        /// Only enabled visuals are listed, so InvalidateAll never touches disabled or destroyed
        /// characters.
        /// </summary>
        private static readonly List<DualLeftVisual> All = new List<DualLeftVisual>();

        public GameObject Instance;
        public int Hash;
        public GameObject BackInstance;
        public int BackHash;

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Destroying the character also destroys both attached copies, so none are left in the
        /// scene.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
            ClearBack();
        }

        public void Clear()
        {
            if (Instance != null)
                Destroy(Instance);
            Instance = null;
            Hash = 0;
        }

        public void ClearBack()
        {
            if (BackInstance != null)
                Destroy(BackInstance);
            BackInstance = null;
            BackHash = 0;
        }

        /// <summary>Clears both attached copies of every active visual so they are rebuilt on the next update.</summary>
        public static void InvalidateAll()
        {
            foreach (var visual in All)
            {
                visual.Clear();
                visual.ClearBack();
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    internal static class DualLeftVisualPatch
    {
        /// <summary>
        /// The marked hash only counts while it matches the right-hand or back weapon actually shown.
        /// </summary>
        private static void Postfix(
            VisEquipment __instance,
            ZNetView ___m_nview,
            int ___m_currentRightItemHash,
            int ___m_currentRightItemQuality,
            int ___m_currentRightBackItemHash,
            int ___m_currentRightBackItemQuality)
        {
            // The ZDO value can linger after the item is unequipped, so only a real visual counts.
            var zdo = ___m_nview != null ? ___m_nview.GetZDO() : null;
            var remembered = zdo != null ? zdo.GetInt(DualWield.ZdoKey) : 0;
            // A zero mark never matches, so a character without a dual weapon never gets a
            // left-hand copy.
            var desired = remembered != 0 && remembered == ___m_currentRightItemHash ? remembered : 0;
            // The same mark can match the back slot instead while the weapon is sheathed; the hand
            // copy is then cleared.
            var desiredBack = remembered != 0 && remembered == ___m_currentRightBackItemHash ? remembered : 0;

            var sibling = __instance.GetComponent<DualLeftVisual>();
            if (desired == 0 && desiredBack == 0)
            {
                if (sibling != null)
                {
                    // Never AddComponent just to clear: that would put a component on every character.
                    if (sibling.Hash != 0)
                        sibling.Clear();
                    if (sibling.BackHash != 0)
                        sibling.ClearBack();
                }

                return;
            }

            // Added only once something must be drawn, so ordinary characters never carry the
            // component.
            if (sibling == null)
                sibling = __instance.gameObject.AddComponent<DualLeftVisual>();

            // Without the reflected AttachItem nothing can be drawn; the component stays empty.
            if (AttachItem == null)
                return;

            // Rebuilt also when the copy was destroyed elsewhere while the hash stayed, so a lost
            // copy comes back.
            if (sibling.Hash != desired || (desired != 0 && sibling.Instance == null))
            {
                sibling.Clear();
                if (desired != 0 && __instance.m_leftHand != null)
                {
                    // The right item's quality is passed so the copy matches the shown weapon's
                    // look.
                    var attached = AttachItem(__instance, desired, 0, __instance.m_leftHand, true, false,
                        ___m_currentRightItemQuality);
                    if (attached != null)
                    {
                        Place(attached.transform, DualWield.LeftPosition, DualWield.LeftRotation,
                            DualWield.LeftMirror);
                        sibling.Instance = attached;
                        sibling.Hash = desired;
                    }
                }
            }

            // Same rebuild rule for the back copy, kept separate so drawing and sheathing each
            // touch only one copy.
            if (sibling.BackHash != desiredBack || (desiredBack != 0 && sibling.BackInstance == null))
            {
                sibling.ClearBack();
                if (desiredBack != 0 && __instance.m_backMelee != null)
                {
                    var attached = AttachItem(__instance, desiredBack, 0, __instance.m_backMelee, false, true,
                        ___m_currentRightBackItemQuality);
                    if (attached != null)
                    {
                        Place(attached.transform, DualWield.BackPosition, DualWield.BackRotation,
                            DualWield.BackMirror);
                        sibling.BackInstance = attached;
                        sibling.BackHash = desiredBack;
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the attached copy within its socket's frame, turns it and optionally mirrors it along X.
        /// </summary>
        private static void Place(Transform t, Vector3 position, Vector3 rotation, bool mirror)
        {
            // A zero offset leaves the position untouched.
            if (position != Vector3.zero)
                t.position += t.parent.rotation * position;
            // Rotation is applied after the offset, in local space, so the offset uses the socket
            // frame before the turn.
            t.localRotation *= Quaternion.Euler(rotation);
            if (mirror)
                t.localScale = Vector3.Scale(t.localScale, new Vector3(-1f, 1f, 1f));
        }

        /// <summary>
        /// Resolved once at type load; null when the method is absent, which disables the left
        /// copy.
        /// </summary>
        private static readonly System.Func<VisEquipment, int, int, Transform, bool, bool, int, GameObject> AttachItem =
            AccessTools.MethodDelegate<System.Func<VisEquipment, int, int, Transform, bool, bool, int, GameObject>>(
                AccessTools.Method(typeof(VisEquipment), "AttachItem"));
    }

    /// <summary>
    /// Mirrors VisEquipment.SetWeaponTrails onto the trails of the attached left-hand copy.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetWeaponTrails))]
    internal static class DualTrailPatch
    {
        /// <summary>
        /// Trails of the left copy start and stop together with the main weapon's trails.
        /// </summary>
        private static void Postfix(VisEquipment __instance, bool enabled)
        {
            var sibling = __instance.GetComponent<DualLeftVisual>();
            if (sibling == null || sibling.Instance == null)
                return;

            foreach (var trail in sibling.Instance.GetComponentsInChildren<MeleeWeaponTrail>())
                trail.Emit = enabled;
        }
    }
}

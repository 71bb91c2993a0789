/*
 * Lets a shield generator carry a reward id in its ZDO and makes its dome a calm area for players
 * inside it. TryGet checks the tag against the enabled flag, the revocation list and the catalog.
 * LiveDomes collects qualifying generators once per frame through reflection, and Find returns a
 * cached EffectArea for the first dome that covers a point. Command lets a player inspect a
 * generator they are looking at, and lets an admin tag or untag it.
 */
using System;
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards
{
    internal static class PieceRewards
    {
        /// <summary>
        /// ZDO key that holds the reward id string; an empty string means the piece has no reward.
        /// </summary>
        public static readonly int KeyHash = "elralix.EventRewards.piece".GetStableHashCode();
        /// <summary>
        /// Reflection accessors for the ShieldGenerator instance list and radius fields, which are
        /// not public.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<ShieldGenerator>> Instances = AccessTools.StaticFieldRefAccess<List<ShieldGenerator>>(
            AccessTools.Field(typeof(ShieldGenerator), "m_instances"));
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> Radius =
            AccessTools.FieldRefAccess<ShieldGenerator, float>("m_radius");
        private static readonly List<Dome> Domes = new List<Dome>();
        private static int _domesFrame = -1;
        private struct Dome
        {
            public ShieldGenerator Generator;
            public Vector3 Center;
            public float Radius;
        }
        /// <summary>
        /// Returns a definition only when the feature is enabled, the tag is non-empty, not
        /// revoked, found in the catalog and of the piece type. Otherwise def is null. A dedicated
        /// server reads its own catalog, and other instances read the synced one.
        /// </summary>
        public static bool TryGet(ZDO zdo, out RewardDefinition def)
        {
            def = null;
            if (zdo == null || !PluginConfig.Enabled.Value)
                return false;
            string reward = zdo.GetString(KeyHash, "");
            if (reward.Length == 0 || RevocationClient.IsRevoked(reward))
                return false;
            var catalog = ZNet.instance != null && ZNet.instance.IsDedicated() ? ServerCatalog.Current : RewardState.Catalog;
            if (!catalog.TryGet(reward, out def) || !PieceReward.IsPiece(def))
            {
                def = null;
                return false;
            }
            return true;
        }
        public static bool TryGet(Component c, out RewardDefinition def)
        {
            def = null;
            if (c == null)
                return false;
            var znv = c.GetComponent<ZNetView>();
            return znv != null && znv.IsValid() && TryGet(znv.GetZDO(), out def);
        }
        /// <summary>
        /// True when a random event is running and PieceReward.RaidCovers accepts the horizontal
        /// distance from its center. Domes inside a raid are excluded from calming.
        /// </summary>
        public static bool RaidCovers(Vector3 center)
        {
            var current = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            return current != null && PieceReward.RaidCovers(Utils.DistanceXZ(center, current.m_pos), current.m_eventRange);
        }
        /// <summary>
        /// Built at most once per frame: calls within the same frame reuse the list. A generator is
        /// skipped when it has no dome, a non-positive radius, a missing tag or definition,
        /// CalmDome turned off, or a covering raid.
        /// </summary>
        private static List<Dome> LiveDomes()
        {
            int frame = Time.frameCount;
            if (frame == _domesFrame)
                return Domes;
            _domesFrame = frame;
            Domes.Clear();
            var instances = Instances();
            if (instances == null)
                return Domes;
            for (int i = 0; i < instances.Count; i++)
            {
                var g = instances[i];
                if (g == null || g.m_shieldDome == null)
                    continue;
                float radius = Radius(g);
                if (radius <= 0f || !TryGet(g, out var def) || !def.Bonuses.CalmDome)
                    continue;
                var center = g.m_shieldDome.transform.position;
                if (RaidCovers(center))
                    continue;
                Domes.Add(new Dome { Generator = g, Center = center, Radius = radius });
            }
            return Domes;
        }
        /// <summary>Наградный купол, накрывающий точку, или null.</summary>
        public static EffectArea Find(Vector3 p, bool close)
        {
            var domes = LiveDomes();
            for (int i = 0; i < domes.Count; i++)
            {
                var d = domes[i];
                if (PieceReward.InDome(Vector3.Distance(d.Center, p), d.Radius, close))
                    return AreaOf(d);
            }
            return null;
        }
        private static readonly Dictionary<ShieldGenerator, EffectArea> Areas = new Dictionary<ShieldGenerator, EffectArea>();
        /// <summary>
        /// One EffectArea per generator, created inactive as a child of the generator with type
        /// None and moved to the dome center on each call. Above 64 entries, Prune removes entries
        /// whose generator or area Unity reports as destroyed.
        /// </summary>
        private static EffectArea AreaOf(Dome d)
        {
            if (!Areas.TryGetValue(d.Generator, out var area) || area == null)
            {
                if (Areas.Count > 64)
                    Prune();
                var go = new GameObject("elralix.EventRewards.CalmDome");
                go.SetActive(false);
                go.transform.SetParent(d.Generator.transform, false);
                area = go.AddComponent<EffectArea>();
                area.m_type = EffectArea.Type.None;
                Areas[d.Generator] = area;
            }
            area.transform.position = d.Center;
            return area;
        }
        private static void Prune()
        {
            var dead = new List<ShieldGenerator>();
            foreach (var kv in Areas)
            {
                if (kv.Key == null || kv.Value == null)
                    dead.Add(kv.Key);
            }
            foreach (var k in dead)
                Areas.Remove(k);
        }

        /// <summary>/eventreward piece (глядя на генератор, только для вывода), /eventreward piece &lt;id&gt; | piece clear (админ).</summary>
        public static void Command(string arg, Action<string> print)
        {
            var player = Player.m_localPlayer;
            if (player == null) { print("Нет персонажа"); return; }
            var hover = player.GetHoverObject();
            var generator = hover != null ? hover.GetComponentInParent<ShieldGenerator>() : null;
            var znv = generator != null ? generator.GetComponent<ZNetView>() : null;
            if (znv == null || !znv.IsValid()) { print("Наведите взгляд на щитовой генератор. eventreward piece <id> | piece clear | piece (глядя на постройку)"); return; }
            var zdo = znv.GetZDO();
            string current = zdo.GetString(KeyHash, "");
            string prefab = Utils.GetPrefabName(generator.gameObject);
            if (arg.Length == 0)
            {
                if (current.Length == 0) { print(prefab + ": не наградная постройка"); return; }
                string name = RewardState.Catalog.TryGet(current, out var d) ? d.Name : "нет в наборе";
                print(prefab + ": награда " + current + " (" + name + ")");
                return;
            }
            if (!Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin)
            {
                print("Отказано: нужны права администратора");
                return;
            }
            if (arg.Equals("clear", StringComparison.OrdinalIgnoreCase))
            {
                if (current.Length == 0) { print(prefab + ": не наградная постройка"); return; }
                // Ownership is claimed before each write, so the ZDO change is made by its owner
                // and is synced.
                znv.ClaimOwnership();
                zdo.Set(KeyHash, "");
                print(prefab + ": награда " + current + " снята");
                Plugin.Log.LogInfo("Постройка " + prefab + " " + zdo.m_uid + ": награда " + current + " снята администратором " + player.GetPlayerName());
                return;
            }
            // The prefab is passed only when PieceReward recognizes it as a piece prefab,
            // otherwise null; ValidateTag returns an error text or null.
            string err = PieceReward.ValidateTag(arg, PieceReward.IsPiecePrefab(prefab) ? prefab : null, RewardState.Catalog);
            if (err != null) { print(err); return; }
            znv.ClaimOwnership();
            zdo.Set(KeyHash, arg);
            // ValidateTag has already accepted the id, so the lookup is expected to succeed and
            // assigned to be set.
            RewardState.Catalog.TryGet(arg, out var assigned);
            print(prefab + ": теперь «" + assigned.Name + "» (" + arg + "). Действует у игроков с модом 0.5.18+, пока горит купол");
            Plugin.Log.LogInfo("Постройка " + prefab + " " + zdo.m_uid + ": награда " + arg + " назначена администратором " + player.GetPlayerName());
        }
    }
}

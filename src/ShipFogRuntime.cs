/*
 * Tracks every rewarded ship whose mist-clear, fog-clear or rain bonus is active, rebuilding the
 * list about once a second through Update and Scan. Scan first marks all entries unseen, then
 * refreshes or adds an entry for each qualifying ship in Ship.Instances, and finally destroys and
 * removes any entry left unseen. For each entry with a mist radius, SyncDemister attaches a child
 * object that carries a force field copied from the demister_ball prefab and a Demister component.
 * ApplyFog and NearestRainDistance both read the same list between scans, and ApplyFog also keeps
 * an eased strength and a timestamp across calls.
 */
using System.Collections.Generic;
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// Client-side weather of reward ships: a mist-clearing field copied from
    /// the vanilla demister ball, fog thinning around the local player, and
    /// the ship positions the rain cloud is measured from.
    /// </summary>
    internal static class ShipFogRuntime
    {
        private const string DemisterSource = "demister_ball";
        private const string ChildName = "elralix.EventRewards.MistClear";
        /// <summary>
        /// Scan period in seconds; Update counts this down using the dt passed in.
        /// </summary>
        private const float ScanInterval = 1f;
        /// <summary>
        /// Caps the time step, so that one ApplyFog call passes at most 30 × 0.5 = 15 as the step
        /// to ShipFog.Approach, however long the gap since the last call.
        /// </summary>
        private const float MaxStepSeconds = 0.5f;
        private const float ApproachRate = 30f;

        /// <summary>
        /// One entry per ship with at least one active bonus, matched to its ship by reference.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        private static float _scanTimer;
        /// <summary>
        /// Persists between ApplyFog calls, so the fog eases back rather than snapping after the
        /// ship leaves; the early exit in ApplyFog waits until this has reached 0.
        /// </summary>
        private static float _strength;
        /// <summary>
        /// A value of -1 means there was no previous call, so the next call uses a time step of 0.
        /// </summary>
        private static float _lastApplyTime = -1f;
        private static ParticleSystemForceField _source;
        /// <summary>
        /// The scene the cached source was looked up in; a different ZNetScene instance forces a
        /// new lookup.
        /// </summary>
        private static ZNetScene _sourceScene;

        private sealed class Entry
        {
            public Ship Ship;
            public Transform Transform;
            public float Fog;
            public float Mist;
            public bool Rain;
            public GameObject Demister;
            public ParticleSystemForceField Field;
            /// <summary>
            /// Mark for the sweep at the end of Scan: entries still false after the ship loop are
            /// removed.
            /// </summary>
            public bool Seen;
        }

        public static void Update(float dt)
        {
            _scanTimer -= dt;
            // The timer starts at 0, so the first Update scans at once and later Updates scan once
            // the interval has elapsed.
            if (_scanTimer > 0f) return;
            _scanTimer = ScanInterval;
            Scan();
        }

        private static void Scan()
        {
            // On a dedicated server or without a scene there is no local weather to change, so all
            // entries and their demister objects are dropped.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZNetScene.instance == null)
            {
                if (Entries.Count > 0) Clear();
                return;
            }

            for (int i = 0; i < Entries.Count; i++)
                Entries[i].Seen = false;

            // The list is typed as IMonoUpdater, hence the cast and the null check below.
            List<IMonoUpdater> ships = Ship.Instances;
            for (int i = 0; i < ships.Count; i++)
            {
                Ship ship = ships[i] as Ship;
                RewardDefinition def;
                if (ship == null || !ShipRewards.TryGet(ship, out def)) continue;
                float mist = ShipFog.MistRadius(def.Bonuses.MistClear);
                float fog = ShipFog.ClearPercent(def.Bonuses.FogClear);
                bool rain = def.Bonuses.RainCloud;
                // A ship with no active bonus gets no entry; an entry it already had stays unseen
                // and is removed by the sweep.
                if (mist <= 0f && fog <= 0f && !rain) continue;

                Entry entry = Find(ship);
                if (entry == null)
                {
                    entry = new Entry { Ship = ship, Transform = ship.transform };
                    Entries.Add(entry);
                }
                entry.Seen = true;
                entry.Fog = fog;
                entry.Mist = mist;
                entry.Rain = rain;
                // Runs on every scan, so a changed or zeroed mist radius takes effect within one
                // interval.
                SyncDemister(entry);
            }

            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                Entry entry = Entries[i];
                if (entry.Seen) continue;
                // Unity's overloaded comparison skips a child that was already destroyed along
                // with its ship.
                if (entry.Demister != null) Object.Destroy(entry.Demister);
                Entries.RemoveAt(i);
            }
        }

        private static Entry Find(Ship ship)
        {
            for (int i = 0; i < Entries.Count; i++)
                if ((object)Entries[i].Ship == ship) return Entries[i];
            return null;
        }

        private static void Clear()
        {
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Demister != null) Object.Destroy(Entries[i].Demister);
            Entries.Clear();
        }

        private static void SyncDemister(Entry entry)
        {
            // A mist radius of 0 removes only the demister; the entry itself stays if fog or rain
            // is still active.
            if (entry.Mist <= 0f)
            {
                if (entry.Demister != null)
                {
                    Object.Destroy(entry.Demister);
                    entry.Demister = null;
                    entry.Field = null;
                }
                return;
            }

            if (entry.Demister == null)
            {
                ParticleSystemForceField source = Source();
                // Without a source nothing is created; the next scan tries again, reusing Source's
                // cached result for the same scene.
                if (source == null) return;
                GameObject host = new GameObject(ChildName);
                host.layer = source.gameObject.layer;
                // With worldPositionStays false the child sits at the ship's origin and moves with
                // it.
                host.transform.SetParent(entry.Transform, false);
                ParticleSystemForceField field = host.AddComponent<ParticleSystemForceField>();
                CopyField(source, field);
                // Set after CopyField, which also copies the source's endRange, so that the ship's
                // own radius wins.
                field.endRange = entry.Mist;
                host.AddComponent<Demister>();
                entry.Demister = host;
                entry.Field = field;
                Plugin.Log.LogInfo(
                    $"Корабль {Utils.GetPrefabName(entry.Ship.gameObject)}: рассеиватель тумана {entry.Mist:0.#} м");
                return;
            }

            // An existing field only needs its range updated when the mist radius has changed.
            if (entry.Field != null && entry.Field.endRange != entry.Mist)
                entry.Field.endRange = entry.Mist;
        }

        private static ParticleSystemForceField Source()
        {
            ZNetScene scene = ZNetScene.instance;
            // The result is cached even when it is null, so a missing prefab is looked up and
            // warned about only once per scene instance.
            if ((object)_sourceScene == scene) return _source;
            _sourceScene = scene;
            _source = null;
            GameObject prefab = scene.GetPrefab(DemisterSource);
            // With includeInactive set to true, a Demister on an inactive child of the prefab is
            // still found.
            Demister demister = prefab != null ? prefab.GetComponentInChildren<Demister>(true) : null;
            _source = demister != null ? demister.GetComponent<ParticleSystemForceField>() : null;
            if (_source == null)
                Plugin.Log.LogWarning("Рассеиватель demister_ball не найден (обновление игры?): mistClear кораблей не действует");
            return _source;
        }

        private static void CopyField(ParticleSystemForceField from, ParticleSystemForceField to)
        {
            to.shape = from.shape;
            to.startRange = from.startRange;
            to.endRange = from.endRange;
            to.length = from.length;
            to.gravityFocus = from.gravityFocus;
            to.rotationRandomness = from.rotationRandomness;
            to.multiplyDragByParticleSize = from.multiplyDragByParticleSize;
            to.multiplyDragByParticleVelocity = from.multiplyDragByParticleVelocity;
            to.vectorField = from.vectorField;
            to.directionX = from.directionX;
            to.directionY = from.directionY;
            to.directionZ = from.directionZ;
            to.gravity = from.gravity;
            to.rotationSpeed = from.rotationSpeed;
            to.rotationAttraction = from.rotationAttraction;
            to.drag = from.drag;
            to.vectorFieldSpeed = from.vectorFieldSpeed;
            to.vectorFieldAttraction = from.vectorFieldAttraction;
        }

        /// <summary>Distance to the nearest rain-cloud ship, or infinity.</summary>
        public static float NearestRainDistance(Vector3 position)
        {
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                // Skips a ship whose transform Unity reports as destroyed between scans.
                if (!entry.Rain || entry.Transform == null) continue;
                float distance = Vector3.Distance(position, entry.Transform.position);
                if (distance < nearest) nearest = distance;
            }
            return nearest;
        }

        /// <summary>Thins the scene fog by the strongest nearby fog-clearing
        /// ship, easing towards the target over time.</summary>
        public static void ApplyFog()
        {
            // Nothing tracked and nothing left to ease out, so the timestamp is reset and the next
            // active call starts with a step of 0.
            if (Entries.Count == 0 && _strength <= 0f)
            {
                _lastApplyTime = -1f;
                return;
            }
            // Returning here leaves the timestamp unchanged, so the next call's step covers this
            // gap, up to the cap.
            if (Utils.GetMainCamera() == null) return;

            float target = 0f;
            Player player = Player.m_localPlayer;
            // Without a local player the target stays 0 and the strength eases down.
            if (player != null)
            {
                Vector3 position = player.transform.position;
                float fullRange = PluginConfig.FogClearFullRange.Value;
                float fadeRange = PluginConfig.FogClearFadeRange.Value;
                for (int i = 0; i < Entries.Count; i++)
                {
                    Entry entry = Entries[i];
                    if (entry.Fog <= 0f || entry.Transform == null) continue;
                    float strength = ShipFog.Strength(entry.Fog,
                        Vector3.Distance(position, entry.Transform.position), fullRange, fadeRange);
                    // Only the strongest single ship counts; the strengths of several ships are
                    // not added together.
                    if (strength > target) target = strength;
                }
            }

            float now = Time.time;
            // Example: calls at 10.00 s and 10.02 s give dt 0.02 and a step of 30 × 0.02 = 0.6;
            // the step is 0 on the first call or if the clock goes backwards.
            float dt = _lastApplyTime < 0f || now < _lastApplyTime ? 0f : now - _lastApplyTime;
            _lastApplyTime = now;
            if (dt > MaxStepSeconds) dt = MaxStepSeconds;
            _strength = ShipFog.Approach(_strength, target, ApproachRate * dt);
            // Scales whatever density is set at the time of the call by the factor for the current
            // strength.
            if (_strength > 0f)
                RenderSettings.fogDensity *= ShipFog.DensityFactor(_strength);
        }
    }
}

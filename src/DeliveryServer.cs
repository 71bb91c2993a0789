/*
 * Keeps a server-side roster of characters and a persisted delivery queue, and places queued
 * reward items at the feet of online characters once they have settled. Init loads both JSON
 * files, falling back to a recovery candidate when a primary file is missing, and sets Running;
 * Shutdown flushes dirty state and clears every cache, and Init calls it first so a re-init starts
 * clean. Tick throttles Check, which rebuilds the Online set from ready peers and the listen host
 * through Observe, retries pending saves, then calls TryDeliver for each online character with
 * pending entries. A failed queue save sets _queueDirty, and while it is set Check does not
 * deliver. Console commands, hunt auto-delivery and external enqueues all work on the same _roster
 * and _queue and persist through SaveRoster and SaveQueue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    /// <summary>Server side: roster of characters, delivery of reward items to whoever is in the world,
    /// and the `eventreward players / give / queue / cancel` commands. Runs only on the server or the
    /// host of a session.</summary>
    internal static class DeliveryServer
    {
        /// <summary>A jump between presence ticks this big (teleportation) restarts the settle time.</summary>
        private const float TeleportJumpMeters = 50f;

        /// <summary>
        /// Movement below this distance between two consecutive checks marks the presence as still,
        /// and TryDeliver needs that. It is measured per check interval, not per second, so a
        /// longer DeliveryCheckIntervalSeconds makes it stricter.
        /// </summary>
        private const float StillMeters = 2f;
        /// <summary>
        /// Roster changes of kind Seen only set _rosterDirty; Check writes them once
        /// _rosterSaveTimer reaches this many seconds, while New and Updated changes are saved at
        /// once.
        /// </summary>
        private const float RosterSaveSeconds = 300f;
        /// <summary>
        /// Items are created this many meters above the character's ZDO position so they do not
        /// start inside the ground.
        /// </summary>
        private const float SpawnHeight = 1f;

        /// <summary>An entry whose prefab cannot be minted is retried after this pause, doubling up to
        /// RetryMaxSeconds, and never blocks the rest of the queue.</summary>
        private const float RetryFirstSeconds = 10f;

        /// <summary>
        /// Cap for the doubling pause: a prefab that keeps failing is retried after 10, 20, 40, 80,
        /// 160, then 300, 300, ... seconds.
        /// </summary>
        private const float RetryMaxSeconds = 300f;

        /// <summary>After a recovery from a backup the queue takes its number range far beyond the
        /// lost tail.</summary>
        private const int RecoveredQueueReserve = 1000;

        /// <summary>Offset ZSyncAnimation adds to a bool's hash; used with "inWater".</summary>
        private const int ZAnimBoolOffset = 438569;

        /// <summary>Identity warnings: at most one per five minutes per key.</summary>
        private static readonly RateLimiter IdentityWarnings = new RateLimiter(1, 300);

        /// <summary>
        /// Per-playerId tracking state kept between checks: which character ZDO is current, when
        /// its settle time started, where it was last seen, whether it stood still, and how to
        /// reach it with a message.
        /// </summary>
        private sealed class Presence
        {
            public ZDOID Character;
            /// <summary>
            /// Time.realtimeSinceStartup when this character object was first seen or last
            /// teleported; TryDeliver waits DeliverySettleSeconds from here.
            /// </summary>
            public float Since;
            public Vector3 LastPos;
            /// <summary>
            /// True when the last two observed positions were less than StillMeters apart.
            /// </summary>
            public bool Still;
            public long PeerUid;
            /// <summary>
            /// True for the listen-session host, whose message goes straight to MessageHud instead
            /// of a routed RPC.
            /// </summary>
            public bool Local;
        }

        /// <summary>
        /// Backoff of one queue entry, held only in memory: Next is the realtime before which no
        /// attempt is made, Delay the pause used last so the next failure can double it.
        /// </summary>
        private sealed class Retry
        {
            public float Next;
            public float Delay;
        }

        /// <summary>
        /// Snapshot handed to callers; Code is 0 and Name "?" when the roster has no row for the
        /// character.
        /// </summary>
        internal struct OnlineCharacter
        {
            public long PlayerId;
            public long PeerUid;
            public bool Local;

            public int Code;

            public string Name;
        }

        /// <summary>
        /// Keyed by playerId; Check removes any key that did not make it into Online during that
        /// check.
        /// </summary>
        private static readonly Dictionary<long, Presence> Presences = new Dictionary<long, Presence>();
        /// <summary>
        /// Rebuilt from scratch on every Check and holds the result of the latest one in between.
        /// </summary>
        private static readonly HashSet<long> Online = new HashSet<long>();
        /// <summary>
        /// Entry numbers already warned about (unknown reward or failed spawn), so each problem is
        /// logged once per run; only Shutdown clears it.
        /// </summary>
        private static readonly HashSet<int> WarnedEntries = new HashSet<int>();
        /// <summary>
        /// Composite keys such as "off:", "reward:", "conflict:" and "manual:" plus the hunt id
        /// keep each hunt problem to one log line per run.
        /// </summary>
        private static readonly HashSet<string> HuntWarned = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<int, Retry> Retries = new Dictionary<int, Retry>();

        /// <summary>
        /// Reason the roster or queue could not be loaded; shown in command replies and hunt errors
        /// while Running is false, null otherwise.
        /// </summary>
        private static string _loadError;
        private static PlayerRoster _roster;
        private static DeliveryQueue _queue;
        /// <summary>
        /// Seconds accumulated since the last Check.
        /// </summary>
        private static float _timer;
        private static float _rosterSaveTimer;
        private static bool _rosterDirty;
        /// <summary>
        /// Set when the last queue save failed; Check keeps trying to save and skips delivery while
        /// it stays set.
        /// </summary>
        private static bool _queueDirty;
        /// <summary>
        /// Cached animation key for "inWater"; 0 means it has not been computed yet.
        /// </summary>
        private static int _inWaterKey;

        public static string RosterPath
        {
            get { return Path.Combine(Paths.ConfigPath, "elralix.EventRewards.players.json"); }
        }

        public static string QueuePath
        {
            get { return Path.Combine(Paths.ConfigPath, "elralix.EventRewards.queue.json"); }
        }

        public static bool Running { get; private set; }

        internal static PlayerRoster Roster
        {
            get { return _roster; }
        }

        internal static bool IsOnline(long playerId)
        {
            // Reports false whenever the server is not running, regardless of what Online held
            // before.
            return Running && Online.Contains(playerId);
        }

        /// <summary>Online characters with their roster codes and names ("?" when the roster has none).</summary>
        internal static List<OnlineCharacter> OnlineCharacters()
        {
            // Walks Presences but keeps only ids present in Online, so a character rejected by
            // Observe in the latest check is not listed.
            List<OnlineCharacter> result = new List<OnlineCharacter>();
            if (!Running)
            {
                return result;
            }
            foreach (KeyValuePair<long, Presence> entry in Presences)
            {
                if (!Online.Contains(entry.Key))
                {
                    continue;
                }
                RosterEntry roster;
                // The lookup result is ignored on purpose; the null checks below give the "?" name
                // and code 0 when the roster has no row.
                _roster.TryGetById(entry.Key, out roster);
                result.Add(new OnlineCharacter
                {
                    PlayerId = entry.Key,
                    PeerUid = entry.Value.PeerUid,
                    Local = entry.Value.Local,
                    Code = roster != null ? roster.Code : 0,
                    Name = (roster != null ? roster.Name : null) ?? "?"
                });
            }
            return result;
        }

        internal static bool TryGetOnlineByPeer(long peerUid, out OnlineCharacter character)
        {
            // Builds a fresh snapshot and returns the first character whose peer uid matches; with
            // no match the out value is a default struct with PlayerId 0.
            foreach (OnlineCharacter c in OnlineCharacters())
            {
                if (c.PeerUid == peerUid)
                {
                    character = c;
                    return true;
                }
            }
            character = new OnlineCharacter();
            return false;
        }

        /// <summary>N of pending queue entries carrying one of these reward ids, optionally only the
        /// ones of one character.</summary>
        internal static List<int> PendingWith(ICollection<string> rewardIds, long playerId)
        {
            // A playerId of 0 means entries of every character; an empty list comes back when not
            // running or when rewardIds is null.
            List<int> result = new List<int>();
            if (!Running || rewardIds == null)
            {
                return result;
            }
            foreach (DeliveryEntry entry in _queue.Pending(null))
            {
                if (rewardIds.Contains(entry.RewardId) && (playerId == 0 || entry.PlayerId == playerId))
                {
                    result.Add(entry.N);
                }
            }
            return result;
        }

        public static void Init()
        {
            // Shutdown runs first so a previous session's dirty files are written and all caches
            // emptied before anything is reloaded.
            Shutdown();
            // On a client nothing is loaded and Running stays false, so commands answer with the
            // server-only message.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            string error;
            // The || short-circuits: when the roster fails, the queue is not read and error holds
            // the roster's reason.
            if (!LoadRoster(out error) || !LoadQueue(out error))
            {
                _loadError = error;
                Plugin.Log.LogError("Event Rewards: " + error + "; список игроков и очередь доставки отключены до исправления файла");
                return;
            }
            // Running is set only after both files loaded, which gates every command, enqueue and
            // delivery path.
            Running = true;
            Plugin.Log.LogInfo(
                "Event Rewards: игроков в списке " + _roster.Count +
                ", в очереди доставки ожидают " + _queue.Pending(null).Count +
                (PluginConfig.DeliveryEnabled.Value ? "" : " (доставка выключена в cfg)"));
        }

        public static void Shutdown()
        {
            // Saving is attempted only while running, because otherwise _roster and _queue may be
            // null or never loaded.
            if (Running)
            {
                if (_rosterDirty)
                {
                    SaveRoster();
                }
                if (_queueDirty)
                {
                    SaveQueue();
                }
            }
            Running = false;
            _loadError = null;
            _roster = null;
            _queue = null;
            _timer = 0f;
            _rosterSaveTimer = 0f;
            _rosterDirty = false;
            _queueDirty = false;
            Presences.Clear();
            Online.Clear();
            WarnedEntries.Clear();
            HuntWarned.Clear();
            Retries.Clear();
        }

        public static void Tick(float deltaTime)
        {
            // Both timers advance on every call; the roster batch timer keeps growing between
            // checks so a due save is not delayed by the check interval.
            _timer += deltaTime;
            _rosterSaveTimer += deltaTime;
            // Check runs at most once per interval; with an interval of 5 s and 50 frames a second
            // it runs about every 250th call.
            if (_timer < PluginConfig.DeliveryCheckIntervalSeconds.Value)
            {
                return;
            }
            // The timer is reset before Check, so a throwing check still waits a full interval
            // before the next try.
            _timer = 0f;
            try
            {
                Check();
            }
            catch (Exception error)
            {
                // Any exception is logged and swallowed, keeping the caller's update loop alive.
                Plugin.Log.LogWarning("Event Rewards: ошибка проверки игроков и доставки: " + error);
            }
        }

        private static void Check()
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return;
            }
            // now (UTC wall clock) stamps roster and queue records; t (realtime) drives settle and
            // retry timing and is unaffected by wall clock changes.
            DateTime now = DateTime.UtcNow;
            float t = Time.realtimeSinceStartup;
            // Cleared here and refilled only by Observe calls below that succeed.
            Online.Clear();

            // Only peers whose character passes CharacterOf are observed, with the peer record as
            // fallback for id and name.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZDO zdo = CharacterOf(peer);
                if (zdo == null)
                {
                    continue;
                }
                Observe(
                    zdo,
                    peer.m_characterID,
                    peer.m_playerID,
                    peer.m_playerName,
                    HostOf(peer),
                    peer.m_uid,
                    false,
                    now,
                    t);
            }

            // Listen-session host: not among the peers.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                // The host's own character uses its ZDO uid as character id, its profile for
                // fallbacks, "local" as platform and the session id as uid, with Local set so
                // messages skip RPC.
                ZDO zdo = ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID());
                if (zdo != null)
                {
                    Observe(
                        zdo,
                        zdo.m_uid,
                        Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0,
                        Game.instance?.GetPlayerProfile()?.GetName(),
                        "local",
                        ZDOMan.GetSessionID(),
                        true,
                        now,
                        t);
                }
            }

            // forget characters that logged out (reconnecting is a new ZDOID then anyway)
            foreach (long id in Presences.Keys.Where(id => !Online.Contains(id)).ToList())
            {
                Presences.Remove(id);
            }
            // RevocationServer gets the same online list every check.
            RevocationServer.OnCheck(OnlineCharacters());

            // A queue save that failed earlier is retried on every check until it succeeds.
            if (_queueDirty)
            {
                SaveQueue();
            }
            // Seen-only roster changes are written once the batch interval has passed since the
            // last successful save.
            if (_rosterDirty && _rosterSaveTimer >= RosterSaveSeconds)
            {
                SaveRoster();
            }
            // No item is spawned while the queue file may not be able to record it as delivered.
            if (!PluginConfig.DeliveryEnabled.Value || _queueDirty)
            {
                return;
            }
            // Iterates a copy of Online; only characters with pending entries are tried.
            foreach (long id in Online.ToList())
            {
                if (_queue.HasPending(id))
                {
                    TryDeliver(id, now, t);
                }
            }
        }

        /// <summary>The character of a connected, fully synced peer.</summary>
        private static ZDO CharacterOf(ZNetPeer peer)
        {
            // Returns null unless the peer is ready, has a character id and the ZDO manager
            // exists.
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone() || ZDOMan.instance == null)
            {
                return null;
            }
            // The character ZDOID must carry the peer's own uid and its ZDO must be owned by that peer.
            if (peer.m_characterID.UserID != peer.m_uid)
            {
                // Warnings are rate-limited per peer uid, so a peer repeating this every check
                // logs at most once per five minutes.
                WarnIdentity(
                    peer.m_uid,
                    "Event Rewards: " + RewardLoss.Sanitize(peer.m_playerName) + " (" + peer.m_uid +
                    ") сообщил чужой ZDOID персонажа " + peer.m_characterID + ", пропущен");
                return null;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null)
            {
                return null;
            }
            // A ZDO owned by any other uid is not accepted for this check.
            if (zdo.GetOwner() != peer.m_uid)
            {
                return null;
            }
            return zdo;
        }

        /// <summary>playerID and name from the character ZDO; the peer record / profile is only the
        /// fallback when the ZDO has none.</summary>
        private static void Observe(
            ZDO zdo,
            ZDOID character,
            long fallbackId,
            string fallbackName,
            string host,
            long uid,
            bool local,
            DateTime now,
            float t)
        {
            // The character ZDO's own playerID wins; the peer record or local profile is used only
            // when the ZDO holds 0, and if both are 0 the character is not counted online and its
            // presence is dropped at the end of Check.
            long playerId = zdo.GetLong(ZDOVars.s_playerID, 0);
            if (playerId == 0)
            {
                playerId = fallbackId;
            }
            if (playerId == 0)
            {
                return;
            }
            // An empty or whitespace name on the ZDO falls back to the peer or profile name, which
            // may itself be null.
            string name = zdo.GetString(ZDOVars.s_playerName, "");
            if (string.IsNullOrWhiteSpace(name))
            {
                name = fallbackName;
            }
            // New and Updated rows are saved at once; Seen only marks the roster dirty for the
            // batched save; HostMismatch warns and returns before Online.Add, so that character
            // gets no delivery and its presence is removed at the end of Check.
            switch (_roster.Touch(playerId, name, host, now))
            {
                case RosterChange.New:
                    RosterEntry added;
                    _roster.TryGetById(playerId, out added);
                    // After New the row is expected to exist, so added is used without a check.
                    Plugin.Log.LogInfo("Event Rewards: новый игрок " + PlayerCode.Format(added.Code) + " " + added.Name);
                    SaveRoster();
                    break;
                case RosterChange.Updated:
                    SaveRoster();
                    break;
                case RosterChange.Seen:
                    _rosterDirty = true;
                    break;
                case RosterChange.HostMismatch:
                    RosterEntry bound;
                    _roster.TryGetById(playerId, out bound);
                    WarnIdentity(
                        playerId,
                        "Event Rewards: персонаж " + RewardLoss.Sanitize(name) + " (" + uid +
                        ", платформа «" + host + "») выдаёт себя за " + PlayerCode.Format(bound.Code) + " " + bound.Name +
                        ", привязанного к другой платформе; не учитывается (если это тот же игрок —" +
                        " eventreward players unbind " + PlayerCode.Format(bound.Code) + ")");
                    return;
            }
            // Only characters that reach this line count as online for this check.
            Online.Add(playerId);

            Vector3 position = zdo.GetPosition();
            Presence presence;
            // A new presence starts when the id is new or its character ZDOID changed; Since
            // becomes t and Still false, so at least one more check is needed before delivery.
            if (!Presences.TryGetValue(playerId, out presence) || presence.Character != character)
            {
                presence = new Presence { Character = character, Since = t, LastPos = position, Still = false };
                Presences[playerId] = presence;
            }
            else
            {
                // Distance between this check and the previous one: 60 m resets the settle time,
                // 1.5 m counts as still, and 10 m keeps the settle time but is not still.
                float jump = (position - presence.LastPos).magnitude;
                if (jump > TeleportJumpMeters)
                {
                    presence.Since = t;
                }
                presence.Still = jump < StillMeters;
            }
            // Peer uid and Local are refreshed every check so messages go to the current
            // connection.
            presence.LastPos = position;
            presence.PeerUid = uid;
            presence.Local = local;
        }

        /// <summary>Host name of the peer's socket; "" when unknown.</summary>
        public static string HostOf(ZNetPeer peer)
        {
            try
            {
                // Any exception from the socket reads as an unknown host, returned as "".
                return peer?.m_socket?.GetHostName() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>playerID of the peer's character from its ZDO, the peer record as fallback;
        /// 0 when the peer has no valid character.</summary>
        public static long PlayerIdOf(ZNetPeer peer)
        {
            // The peer record's playerID is used only when CharacterOf accepted the peer and the
            // ZDO holds 0; a rejected peer gives 0.
            ZDO zdo = CharacterOf(peer);
            long playerId = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0) : 0;
            if (playerId != 0)
            {
                return playerId;
            }
            return zdo != null ? peer.m_playerID : 0;
        }

        /// <summary>At most one warning per 5 minutes per key.</summary>
        private static void WarnIdentity(long key, string text)
        {
            // The limiter is shared by both callers: mismatched ZDOIDs use the peer uid as key,
            // host mismatches use the playerId.
            if (IdentityWarnings.TryAcquire(key, Time.realtimeSinceStartup))
            {
                Plugin.Log.LogWarning(text);
            }
        }

        /// <summary>Standing in water, as replicated by the character's animation bool.</summary>
        private static bool InWater(ZDO zdo)
        {
            try
            {
                // The key is the animation hash of "inWater" plus ZAnimBoolOffset, computed once
                // on first use.
                if (_inWaterKey == 0)
                {
                    _inWaterKey = ZAnimBoolOffset + ZSyncAnimation.GetHash("inWater");
                }
                return zdo.GetInt(_inWaterKey, 0) != 0;
            }
            catch (Exception)
            {
                // Any exception reads as not in water, so this check never stops delivery by
                // failing.
                return false;
            }
        }

        private static void TryDeliver(long playerId, DateTime now, float t)
        {
            Presence presence;
            // Characters without a presence, such as one rejected this check, are skipped.
            if (!Presences.TryGetValue(playerId, out presence))
            {
                return;
            }
            // With a 5 s settle time and checks every 2 s, a character first seen at t=100 is
            // skipped at t=104 and can receive at t=106 if it also stood still since the previous
            // check.
            if (t - presence.Since < PluginConfig.DeliverySettleSeconds.Value || !presence.Still)
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(presence.Character);
            // Dead, swimming or missing characters wait; the entries stay pending for a later
            // check.
            if (zdo == null || zdo.GetBool(ZDOVars.s_dead, false) || InWater(zdo))
            {
                return;
            }
            // Entries are tried in PendingFor order; an entry with an unknown reward or in its
            // backoff pause is skipped so later entries can still go out.
            foreach (DeliveryEntry entry in _queue.PendingFor(playerId))
            {
                RewardDefinition def;
                if (!ServerCatalog.Current.TryGet(entry.RewardId, out def))
                {
                    // An unknown reward keeps its entry pending without a retry pause, warned once
                    // per entry number until an admin fixes the catalog or cancels it.
                    if (WarnedEntries.Add(entry.N))
                    {
                        Plugin.Log.LogWarning("Event Rewards: #" + entry.N + " " + entry.RewardId +
                            " — такой награды нет в наборе сервера, запись ждёт " +
                            "(исправьте набор и eventreward reload или eventreward cancel " + entry.N + ")");
                    }
                    continue;
                }
                Retry retry;
                if (Retries.TryGetValue(entry.N, out retry) && t < retry.Next)
                {
                    continue;
                }
                string error;
                // Items appear SpawnHeight above the character's current ZDO position.
                List<ZDO> spawned = SpawnReward(def, playerId, zdo.GetPosition() + Vector3.up * SpawnHeight, out error);
                if (spawned == null)
                {
                    // First failure waits RetryFirstSeconds; each later one doubles the last
                    // pause, capped at RetryMaxSeconds.
                    float delay = retry == null ? RetryFirstSeconds : Math.Min(retry.Delay * 2, RetryMaxSeconds);
                    Retries[entry.N] = new Retry { Next = t + delay, Delay = delay };
                    // Only the first failure of an entry is logged; later failures retry silently.
                    if (WarnedEntries.Add(entry.N))
                    {
                        Plugin.Log.LogWarning("Event Rewards: #" + entry.N + " " + entry.RewardId +
                            " не выложена: " + error + "; повтор с паузой до " + RetryMaxSeconds + " с");
                    }
                    continue;
                }
                Retries.Remove(entry.N);
                // The entry is marked delivered in memory before the save; if the save fails, the
                // spawned ZDOs are destroyed and the mark undone so the world and the file agree.
                _queue.MarkDelivered(entry.N, now);
                RosterEntry player;
                string name = _roster.TryGetById(playerId, out player) ? player.Name : "?";
                if (!SaveQueue())
                {
                    foreach (ZDO created in spawned)
                    {
                        ZDOMan.instance.DestroyZDO(created);
                    }
                    _queue.Unmark(entry.N);
                    Plugin.Log.LogError("Event Rewards: #" + entry.N + " " + entry.RewardId + " → " +
                        PlayerCode.Format(entry.Code) + " " + name + ": файл очереди " +
                        "не записан — предмет убран, запись снова ожидает");
                    // SaveQueue has set _queueDirty, so Check keeps saving and delivers nothing
                    // more until a save succeeds.
                    return;
                }
                // The delivery is logged only after the queue file records it.
                Plugin.Log.LogInfo(DeliveryText.DeliveredLog(entry, name));
                string message = DeliveryText.FormatMessage(PluginConfig.DeliveryMessage.Value, def.Name);
                // An empty configured message disables the on-screen notice.
                if (message.Length > 0)
                {
                    if (presence.Local)
                    {
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
                    }
                    else
                    {
                        // Remote players get the centered message through a routed ShowMessage RPC
                        // to their peer uid.
                        ZRoutedRpc.instance?.InvokeRoutedRPC(presence.PeerUid, "ShowMessage", (int)MessageHud.MessageType.Center, message);
                    }
                }
                // At most one entry is delivered per character per check; further entries wait for
                // the next check.
                return;
            }
        }

        /// <summary>Mints reward copies of any number: the stack is split into items of the prefab's own
        /// stack size, each its own ZDO at the given position, stamped with the reward and its recipient.
        /// null with the reason when the prefab cannot be resolved or an item fails — items already
        /// created are destroyed again.</summary>
        private static List<ZDO> SpawnReward(RewardDefinition def, long recipient, Vector3 position, out string error)
        {
            // Plain rewards are split into chunks of the prefab's max stack size; others make one
            // item per ZDO. Stack 250 with max 100 gives ZDOs of 100, 100 and 50; a non-plain
            // Stack of 3 gives three ZDOs of 1. A Stack of 0 or less skips the loop and returns an
            // empty list, not null.
            GameObject prefab;
            ItemDrop drop;
            ZNetView nview;
            if (!ResolvePrefab(def, out prefab, out drop, out nview, out error))
            {
                return null;
            }
            // The same stable name hash identifies the prefab to ZDOMan and to SetPrefab.
            int hash = prefab.name.GetStableHashCode();
            // Math.Max keeps the step at least 1 when the prefab reports a max stack size of 0, so
            // the loop always ends.
            int stackSize = def.Plain ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            List<ZDO> created = new List<ZDO>();
            for (int left = def.Stack; left > 0; left -= stackSize)
            {
                ItemDrop.ItemData item;
                try
                {
                    item = BuildItem(def, prefab, drop, recipient, Math.Min(left, stackSize));
                }
                catch (Exception e)
                {
                    // A failure while building any chunk destroys the ZDOs created so far, so a
                    // reward is placed whole or not at all.
                    error = "данные предмета не собраны: " + e.Message;
                    foreach (ZDO zdo in created)
                    {
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    return null;
                }
                ZDO spawnedZdo = null;
                try
                {
                    // The item exists only as a ZDO; its persistence, type and distance flags are
                    // copied from the prefab's ZNetView so it is stored and distributed like that
                    // prefab.
                    spawnedZdo = ZDOMan.instance.CreateNewZDO(position, hash);
                    spawnedZdo.Persistent = nview.m_persistent;
                    spawnedZdo.Type = nview.m_type;
                    spawnedZdo.Distant = nview.m_distant;
                    spawnedZdo.SetPrefab(hash);
                    // Each chunk gets a random yaw.
                    spawnedZdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    // Spawn time is stamped from the network time in ticks.
                    spawnedZdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
                    // Item data is written into the ZDO.
                    ItemDrop.SaveToZDO(item, spawnedZdo, -1);
                    created.Add(spawnedZdo);
                }
                catch (Exception e)
                {
                    // A half-set-up ZDO is destroyed together with the earlier ones.
                    if (spawnedZdo != null)
                    {
                        ZDOMan.instance.DestroyZDO(spawnedZdo);
                    }
                    foreach (ZDO zdo in created)
                    {
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    error = "ZDO предмета не создан: " + e.Message;
                    return null;
                }
            }
            return created;
        }

        /// <summary>The prefab counts only when ObjectDB has it with an ItemDrop and a ZNetView and
        /// ZNetScene knows its hash.</summary>
        private static bool ResolvePrefab(RewardDefinition def, out GameObject prefab, out ItemDrop drop, out ZNetView nview, out string error)
        {
            error = null;
            // ObjectDB is looked up by the definition's base prefab name; a missing ObjectDB,
            // prefab, ItemDrop or ZNetView all produce the same "not found" reason.
            prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(def.BasePrefab) : null;
            drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            nview = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (drop == null || nview == null)
            {
                error = "предмет " + def.BasePrefab + " не найден в ObjectDB";
                return false;
            }
            // ZNetScene must know the prefab hash so the created ZDO's prefab can be turned back
            // into an object.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefab.name.GetStableHashCode()) == null)
            {
                error = "префаб " + prefab.name + " не зарегистрирован в ZNetScene";
                return false;
            }
            return true;
        }

        private static ItemDrop.ItemData BuildItem(RewardDefinition def, GameObject prefab, ItemDrop drop, long recipient, int stack)
        {
            // A clone of the prefab's item data is overridden field by field, so the template
            // itself is not altered by the assignments below.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = def.Quality;
            item.m_variant = def.Variant;
            // Plain items get full max durability; others get the max durability adjusted by the
            // reward's effective durability percent.
            item.m_durability = def.Plain
                ? item.GetMaxDurability()
                : BonusCalculator.ApplyMaxDurability(item.GetMaxDurability(), BonusCalculator.EffectiveDurabilityPercent(def));
            item.m_crafterID = 0;
            item.m_crafterName = "";
            // The current world level is stored on the item.
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_pickedUp = false;
            item.m_cheated = false;
            item.m_equipped = false;
            // A fresh dictionary replaces whatever the clone carried, so only the reward tags
            // below are present.
            item.m_customData = new Dictionary<string, string>();
            if (!def.Plain)
            {
                // Non-plain items carry the reward id and an owner; the owner is the recipient, or
                // 0 for drops and external items.
                item.m_customData[RewardTag.Key] = def.Id;
                RewardTag.SetOwner(item.m_customData, recipient);
            }
            return item;
        }

        /// <summary>One item of an external reward, not placed in the world; null with the reason.</summary>
        internal static ItemDrop.ItemData CreateExternal(RewardDefinition def, out string error)
        {
            // External validation runs before any prefab lookup; a non-null reason stops here.
            error = ExternalItem.CreateError(def);
            if (error != null)
            {
                return null;
            }
            GameObject prefab;
            ItemDrop drop;
            ZNetView nview;
            if (!ResolvePrefab(def, out prefab, out drop, out nview, out error))
            {
                return null;
            }
            try
            {
                // External items are a single unit with no owner and are not placed in the world.
                return BuildItem(def, prefab, drop, 0, 1);
            }
            catch (Exception e)
            {
                error = "данные предмета не собраны: " + e.Message;
                return null;
            }
        }

        /// <summary>Hunt: puts the participants of a completed hunt with AutoDeliver on into the delivery
        /// queue. A reward unknown to the server catalog or a host without working delivery is a loud
        /// log line, never a silent skip.</summary>
        public static bool EnqueueHunt(HuntState state, HuntSettings settings)
        {
            // Returns false without doing anything for missing input, an unfinished hunt or a hunt
            // without AutoDeliver.
            if (state == null || settings == null || !state.Completed || !settings.AutoDeliver)
            {
                return false;
            }
            if (!Running)
            {
                // Logged once per hunt id when this process has no running queue.
                if (HuntWarned.Add("off:" + state.Id))
                {
                    Plugin.Log.LogError("Event Hunt: автовыдача " + settings.RewardId + " невозможна — очередь доставки отключена (" +
                        (_loadError ?? "не сервер") + ")");
                }
                return false;
            }
            RewardDefinition def;
            if (!ServerCatalog.Current.TryGet(settings.RewardId, out def))
            {
                // Logged once per hunt and reward id; nothing is enqueued.
                if (HuntWarned.Add("reward:" + state.Id + ":" + settings.RewardId))
                {
                    Plugin.Log.LogError("Event Hunt: награды " + settings.RewardId + " нет в наборе сервера — участники не " +
                        "поставлены в очередь (исправьте набор, eventreward reload; очередь пополнится при " +
                        "следующем изменении или перезапуске)");
                }
                return false;
            }
            // HuntDelivery decides who is added, who conflicts and whether the hunt state changed.
            HuntEnqueueResult result = HuntDelivery.Enqueue(state, settings.RewardId, _queue, _roster, DateTime.UtcNow);
            if (result.RosterChanged)
            {
                SaveRoster();
            }
            if (result.Added.Count > 0)
            {
                // Added entries stay in memory even when the save fails; _queueDirty then makes
                // Check retry and pause delivery.
                if (!SaveQueue())
                {
                    Plugin.Log.LogError("Event Hunt: очередь не записана — новые записи охоты сохранятся при следующей успешной записи");
                }
                foreach (DeliveryEntry entry in result.Added)
                {
                    RosterEntry player;
                    Plugin.Log.LogInfo(DeliveryText.EnqueuedLog(entry, _roster.TryGetById(entry.PlayerId, out player) ? player.Name : "?"));
                }
            }
            // Each conflicting participant is warned once per hunt.
            foreach (KeyValuePair<long, HuntPlayer> conflict in result.Conflicts)
            {
                if (HuntWarned.Add("conflict:" + state.Id + ":" + conflict.Key))
                {
                    Plugin.Log.LogWarning("Event Hunt: участник " + RewardLoss.Sanitize(conflict.Value.Name) + " (платформа «" + conflict.Value.Host +
                        "») сдавал с ID персонажа, который в списке игроков привязан к другой платформе, — не поставлен " +
                        "в очередь, проверьте и выдайте вручную");
                }
            }
            var manual = HuntDelivery.ManualOnly(state);
            if (manual.Count > 0)
            {
                // The count is part of the key, so the warning repeats when the number of
                // manual-only participants changes.
                if (HuntWarned.Add("manual:" + state.Id + ":" + manual.Count))
                {
                    Plugin.Log.LogWarning("Event Hunt: участники без ID персонажа (вклад записан до 0.5.11) — выдать " +
                        settings.RewardId + " вручную: " + string.Join(", ",
                        manual.Select(m => m.Key + " (" + m.Value + ")")));
                }
            }
            // The result reports whether HuntDelivery changed the hunt state.
            return result.StateChanged;
        }

        /// <summary>Puts a reward into the delivery queue for a character once; null on success or when
        /// already queued, else the reason (the character is not in the roster).</summary>
        internal static string EnqueueExternal(long playerId, string rewardId, string reason)
        {
            RosterEntry player;
            // The character must already be in the roster, which supplies the code stored on the
            // entry.
            if (!_roster.TryGetById(playerId, out player))
            {
                return "персонажа " + playerId + " нет в списке игроков";
            }
            // EnqueueOnce returns null when the reward is already queued for this reason, which
            // counts as success.
            DeliveryEntry entry = _queue.EnqueueOnce(rewardId, playerId, player.Code, reason, DateTime.UtcNow);
            if (entry == null)
            {
                return null;
            }
            // A failed save still returns success: the entry is in memory and is written on the
            // next successful save.
            if (!SaveQueue())
            {
                Plugin.Log.LogError("Event Rewards: очередь не записана — запись " + reason + " сохранится при следующей успешной записи");
            }
            Plugin.Log.LogInfo(DeliveryText.EnqueuedLog(entry, player.Name));
            return null;
        }

        /// <summary>Mints a reward without a recipient and drops it at the position; null on success,
        /// else the reason.</summary>
        internal static string DropExternal(RewardDefinition def, Vector3 position, string reason)
        {
            string error;
            // Dropped rewards have owner 0 and bypass the queue, DeliveryEnabled and _queueDirty.
            if (SpawnReward(def, 0, position, out error) == null)
            {
                return error;
            }
            Plugin.Log.LogInfo(DeliveryText.DroppedLog(def.Id, reason, position.x, position.y, position.z));
            return null;
        }

        /// <summary>The delivery state of a hunt participant's reward; "" when this process has no
        /// delivery.</summary>
        public static string DescribeHuntRecipient(long playerId, string huntId)
        {
            if (!Running)
            {
                return "";
            }
            RosterEntry roster;
            string code = _roster.TryGetById(playerId, out roster) ? PlayerCode.Format(roster.Code) + " " : "";
            string reason = DeliveryReason.Hunt(huntId);
            // The first entry matching both the player and this hunt's reason decides the answer;
            // with none the text reads as not queued.
            foreach (DeliveryEntry entry in _queue.Entries)
            {
                if (entry.PlayerId == playerId && entry.Reason == reason)
                {
                    string state = entry.State == DeliveryState.Delivered
                        ? "доставлено"
                        : (entry.State == DeliveryState.Cancelled ? "отменено" : "в очереди");
                    return code + state + " #" + entry.N;
                }
            }
            return code + "не в очереди";
        }

        public static string HandleCommand(string sub, string arg1, string arg2)
        {
            if (!Running)
            {
                // While not running, every subcommand answers with the load error or the
                // server-only message.
                return "eventreward " + sub + ": " + (_loadError ?? "работает только на сервере");
            }
            switch (sub)
            {
                case "players":
                    string trimmed = (arg1 ?? "").Trim();
                    // "unbind" alone or followed by a code goes to Unbind; any other text is
                    // passed to the player list as its argument.
                    if (trimmed == "unbind" || trimmed.StartsWith("unbind ", StringComparison.Ordinal))
                    {
                        return Unbind(trimmed.Substring("unbind".Length).Trim());
                    }
                    return DeliveryText.Players(_roster, Online, trimmed, ServerOffset());
                case "give":
                    return Give(arg1, arg2);
                case "queue":
                    return QueueList(arg1);
                case "cancel":
                    return Cancel(arg1);
                case "revoke":
                case "unrevoke":
                    // revoke and unrevoke are forwarded with the original arguments.
                    return RevocationServer.HandleCommand(sub, arg1, arg2);
                default:
                    return "eventreward: неизвестная команда '" + sub + "'";
            }
        }

        /// <summary>eventreward players unbind @N — removes a roster row's platform binding.</summary>
        private static string Unbind(string codeArg)
        {
            int code;
            // The code must parse as a player code before the roster is consulted.
            if (!PlayerCode.TryParse(codeArg, out code))
            {
                return "eventreward players unbind: укажите код игрока, например eventreward players unbind @3";
            }
            RosterEntry existing;
            if (!_roster.TryGetByCode(code, out existing))
            {
                return "eventreward players unbind: нет игрока с кодом " + PlayerCode.Format(code);
            }
            // The old host is read before Unbind so the log and reply can name the removed
            // binding.
            string host = existing.Host;
            _roster.Unbind(code);
            // The change is saved at once rather than batched.
            SaveRoster();
            Plugin.Log.LogInfo("Event Rewards: привязка " + PlayerCode.Format(code) + " " + existing.Name +
                " к платформе «" + host + "» снята");
            return "eventreward players unbind: привязка " + PlayerCode.Format(code) + " " + existing.Name +
                " к платформе «" + host + "» снята; персонаж привяжется к платформе, с которой войдёт первым";
        }

        private static string Give(string idList, string codeArg)
        {
            RosterEntry player;
            List<RewardDefinition> rewards;
            // GiveCommand checks the id list and code against the server catalog and roster and
            // fills rewards and player only when no problem is returned.
            string problem = GiveCommand.ValidateDelivery(idList, codeArg, ServerCatalog.Current, _roster, out rewards, out player);
            if (problem != null)
            {
                return "eventreward give: " + problem;
            }
            DateTime now = DateTime.UtcNow;
            // Each reward becomes its own entry with reason "admin" and one shared timestamp;
            // Enqueue is used, so giving the same reward twice queues it twice.
            List<DeliveryEntry> entries = rewards
                .Select(def => _queue.Enqueue(def.Id, player.PlayerId, player.Code, "admin", now))
                .ToList();
            // One save covers all new entries; they are logged even if it fails because they
            // remain in memory.
            bool saved = SaveQueue();
            foreach (DeliveryEntry entry in entries)
            {
                Plugin.Log.LogInfo(DeliveryText.EnqueuedLog(entry, player.Name));
            }
            StringBuilder answer = new StringBuilder("eventreward give: в очереди ");
            answer.Append(string.Join(", ", entries.Select(e => "#" + e.N + " " + e.RewardId)));
            answer.Append(" → " + PlayerCode.Format(player.Code) + " " + player.Name + "; ");
            // The reply tells whether delivery is off, the player is online, or delivery waits for
            // the next login.
            answer.Append(!PluginConfig.DeliveryEnabled.Value
                ? "доставка выключена в cfg ([Delivery (server)] Enabled)"
                : (Online.Contains(player.PlayerId)
                    ? "игрок в игре — награда появится у его ног, когда он постоит на месте несколько секунд"
                    : "игрок не в игре — доставка при следующем входе"));
            if (!saved)
            {
                answer.Append("; ВНИМАНИЕ: файл очереди не записан, доставка приостановлена — см. журнал сервера");
            }
            return answer.ToString();
        }

        private static string QueueList(string codeArg)
        {
            // A null player shows the whole queue; otherwise the argument must parse as @N.
            int? player = null;
            if (!string.IsNullOrWhiteSpace(codeArg))
            {
                int code;
                if (!PlayerCode.TryParse(codeArg.Trim(), out code))
                {
                    return "eventreward queue: код игрока '" + codeArg + "' должен быть вида @N (см. eventreward players)";
                }
                player = code;
            }
            return DeliveryText.Queue(_queue, _roster, ServerCatalog.Current, player, ServerOffset());
        }

        private static string Cancel(string arg)
        {
            int n;
            if (!DeliveryQueue.TryParseNumber((arg ?? "").Trim(), out n))
            {
                return "eventreward cancel: укажите номер записи, например eventreward cancel 12 (см. eventreward queue)";
            }
            DeliveryEntry existing;
            // The entry is fetched before Cancel so the replies can still show its time, reward
            // and recipient.
            _queue.TryGet(n, out existing);
            switch (_queue.Cancel(n, DateTime.UtcNow))
            {
                case CancelResult.NotFound:
                    return "eventreward cancel: записи #" + n + " нет";
                case CancelResult.AlreadyDelivered:
                    return "eventreward cancel: #" + n + " уже доставлена " + DeliveryText.FormatTime(existing.ClosedAt, ServerOffset());
                case CancelResult.AlreadyCancelled:
                    return "eventreward cancel: #" + n + " уже отменена";
                default:
                    // A cancelled entry drops its backoff so nothing stale stays in Retries.
                    Retries.Remove(n);
                    bool saved = SaveQueue();
                    RosterEntry player;
                    string name = _roster.TryGetById(existing.PlayerId, out player) ? player.Name : "?";
                    Plugin.Log.LogInfo("Event Rewards: отменено #" + existing.N + " " + existing.RewardId + " → " +
                        PlayerCode.Format(existing.Code) + " " + name);
                    return "eventreward cancel: #" + existing.N + " " + existing.RewardId + " → " +
                        PlayerCode.Format(existing.Code) + " " + name + " отменена" +
                        (saved ? "" : "; ВНИМАНИЕ: файл очереди не записан — см. журнал сервера");
            }
        }

        private static TimeSpan ServerOffset()
        {
            // Offset of the server's local time zone at this moment, used to show stored UTC
            // times.
            return TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
        }

        /// <summary>A file that is missing is a first start (empty state) unless one of its recovery
        /// candidates (ServerFiles.RecoveryCandidates) holds a readable copy: then that copy is used.
        /// When no candidate is readable either it stays an error.</summary>
        private static bool LoadFile<T>(string path, string what, Func<string, Parsed<T>> parse, Func<T> empty, out T value, out bool recovered, out string error)
        {
            value = default(T);
            recovered = false;
            error = null;
            try
            {
                if (File.Exists(path))
                {
                    // A primary file that exists but does not parse is an error; recovery
                    // candidates are only tried when the primary is missing.
                    Parsed<T> parsed = parse(File.ReadAllText(path));
                    if (!parsed.Ok)
                    {
                        error = what + " " + path + " не прочитан(а): " + parsed.Error;
                        return false;
                    }
                    value = parsed.Value;
                    return true;
                }
                // No candidates means a first start: the empty value is used and the file is
                // created on the first write.
                List<string> leftovers = ServerFiles.RecoveryCandidates(path);
                if (leftovers.Count == 0)
                {
                    value = empty();
                    Plugin.Log.LogInfo("Event Rewards: файла " + path + " нет, " + what + " пуст(а) (создастся при первой записи)");
                    return true;
                }
                // Candidates are tried in order and the first that parses wins; a read that throws
                // ends in the outer catch, so later candidates are not tried.
                foreach (string leftover in leftovers)
                {
                    Parsed<T> parsed = parse(File.ReadAllText(leftover));
                    if (!parsed.Ok)
                    {
                        Plugin.Log.LogWarning("Event Rewards: " + leftover + " не прочитан: " + parsed.Error);
                        continue;
                    }
                    value = parsed.Value;
                    recovered = true;
                    Plugin.Log.LogWarning("Event Rewards: файла " + path + " нет — " + what + " восстановлен(а) из " + leftover);
                    return true;
                }
                // Every candidate failed to parse, so the load fails and the files must be fixed
                // or removed.
                error = "файла " + path + " нет, а " + string.Join(" и ", leftovers) + " не читаются — " + what +
                    " не восстановлен(а); исправьте или удалите эти файлы";
                return false;
            }
            catch (Exception e)
            {
                error = what + " " + path + " не прочитан(а): " + e.Message;
                return false;
            }
        }

        private static bool LoadRoster(out string error)
        {
            bool restored;
            // The lambda adapts the roster parser to Parsed, keeping only the first error.
            if (!LoadFile(RosterPath, "список игроков", json =>
            {
                RosterResult loaded = PlayerRosterJson.Parse(json);
                return new Parsed<PlayerRoster> { Ok = loaded.Success, Value = loaded.Roster, Error = loaded.Success ? null : loaded.Errors[0] };
            }, () => new PlayerRoster(), out _roster, out restored, out error))
            {
                return false;
            }
            if (restored)
            {
                // the primary name now holds the good copy for the next read
                SaveRoster();
            }
            return true;
        }

        /// <summary>A recovered queue must not reuse numbers of the lost tail, so the numbering jumps
        /// far past anything the old file held.</summary>
        private static bool LoadQueue(out string error)
        {
            // Same adapter for the queue parser; a missing file with no candidates yields an empty
            // queue.
            bool restored;
            if (!LoadFile(QueuePath, "очередь доставки", json =>
            {
                DeliveryQueueResult loaded = DeliveryQueueJson.Parse(json);
                return new Parsed<DeliveryQueue> { Ok = loaded.Success, Value = loaded.Queue, Error = loaded.Success ? null : loaded.Errors[0] };
            }, () => new DeliveryQueue(), out _queue, out restored, out error))
            {
                return false;
            }
            if (restored)
            {
                // Reserves RecoveredQueueReserve numbers on the recovered queue; the warning then
                // reports the NextN that results.
                _queue.ReserveNumbers(RecoveredQueueReserve);
                Plugin.Log.LogWarning("Event Rewards: номера записей очереди продолжатся с #" + _queue.NextN + "; записи, сделанные после " +
                    "резервной копии, потеряны — проверьте журнал сервера (строки «в очереди» и «доставлено»)");
                // Unlike the roster, a recovered queue that cannot be written fails the load, so
                // Running stays false.
                if (!SaveQueue())
                {
                    error = "восстановленная очередь доставки не записана";
                    return false;
                }
            }
            return true;
        }

        /// <summary>A failed save keeps the roster dirty, so a later check saves it again.</summary>
        private static void SaveRoster()
        {
            try
            {
                // The file is written through ServerFiles.WriteAtomic; success clears the dirty
                // flag and restarts the batch timer.
                ServerFiles.WriteAtomic(RosterPath, PlayerRosterJson.Serialize(_roster));
                _rosterDirty = false;
                _rosterSaveTimer = 0f;
            }
            catch (Exception e)
            {
                // Every failed roster save is logged, and the roster stays dirty for the next
                // check.
                _rosterDirty = true;
                Plugin.Log.LogError("Event Rewards: список игроков не сохранён в " + RosterPath + ": " + e.Message);
            }
        }

        /// <summary>false = the queue is not saved; delivery pauses until a save succeeds.</summary>
        private static bool SaveQueue()
        {
            try
            {
                ServerFiles.WriteAtomic(QueuePath, DeliveryQueueJson.Serialize(_queue));
                // The recovery message is logged only when leaving the failed state.
                if (_queueDirty)
                {
                    Plugin.Log.LogInfo("Event Rewards: очередь доставки снова сохраняется, доставка продолжена");
                }
                _queueDirty = false;
                return true;
            }
            catch (Exception e)
            {
                // The error is logged only on the first failure, so repeated retries on each check
                // do not flood the log.
                if (!_queueDirty)
                {
                    Plugin.Log.LogError("Event Rewards: очередь доставки не сохранена в " + QueuePath +
                        ": " + e.Message + "; доставка приостановлена до успешной записи");
                }
                _queueDirty = true;
                return false;
            }
        }

        /// <summary>
        /// Common result shape that lets LoadFile drive both the roster and the queue parsers.
        /// </summary>
        private sealed class Parsed<T>
        {
            public bool Ok;
            public T Value;
            public string Error;
        }
    }
}

/*
 * Runs a server-side trophy hunt: it loads settings and saved state from JSON files in the config
 * folder, tracks one fixed chest, counts tagged trophies in it and updates progress through
 * HuntTracker. Init loads everything and turns on watching; then Tick polls the chest on a timer,
 * and OnChestData reacts at once when the chest's ZDO arrives. Both lead into Check, which skips
 * any data revision it has already seen. Admin commands go through HandleCommand and change the
 * shared static state. Each change is saved at once, and a completed hunt is handed to
 * DeliveryServer for reward queueing.
 */
using System;
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// «Охота за трофеями»: игроки складывают помеченные трофеи в заданный сундук, прогресс
    /// считается по максимуму. Сундук проверяется по DataRevision его ZDO. Начисление и
    /// автовыдача делаются только здесь, на сервере.
    /// </summary>
    internal static class HuntServer
    {
        /// <summary>
        /// How many of the most recent decreases the status report lists.
        /// </summary>
        private const int StatusDecreases = 5;
        /// <summary>
        /// Largest distance, in world units, between the saved chest coordinates and a ZDO that can
        /// still count as the same chest; ResolveChest compares squared distances against 0.25.
        /// </summary>
        private const float ChestMatchDistance = 0.5f;
        public static bool Watching;
        public static ZDOID ChestId = ZDOID.None;
        /// <summary>
        /// Reusable item buffer that TryCount fills for every stored item, so counting does not
        /// allocate per item.
        /// </summary>
        private static readonly ItemDrop.ItemData Scratch = new ItemDrop.ItemData();
        /// <summary>
        /// Shared scratch list for sector searches, cleared before and after each use.
        /// </summary>
        private static readonly List<ZDO> SearchBuffer = new List<ZDO>();
        public static string SettingsPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elralix.EventRewards.hunt.json");
        public static string StatePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elralix.EventRewards.hunt.state.json");
        /// <summary>
        /// Calls Shutdown first, so a repeated Init starts from a clean state. On a client it
        /// returns with _running false, and HandleCommand then refuses every command. If loading
        /// fails, _running stays true while _settings or _state may be null, so commands can report
        /// _loadError.
        /// </summary>
        public static void Init()
        {
            Shutdown();
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            _running = true;
            if (!LoadSettings(out var error) || !LoadState(out error))
            {
                _loadError = error;
                Plugin.Log.LogError("Event Hunt: " + error);
                return;
            }
            // Resolves the chest and sets Watching before the summary is logged, so the logged
            // state matches what is being tracked.
            UpdateWatch();
            Plugin.Log.LogInfo("Event Hunt: id " + _state.Id + ", "
                + (_state.Active ? "идёт" : "не запущен")
                + ", прогресс " + _state.Best + " / " + _settings.Goal + ", сундук " + (_state.Chest != null ? "задан" : "не задан")
                + (_settings.AutoDeliver ? ", автовыдача " + _settings.RewardId : ""));
            // Queues rewards again for a hunt that was already completed before the restart; state
            // is saved only when the delivery module reports a change.
            if (DeliveryServer.EnqueueHunt(_state, _settings))
                Save();
        }
        public static void Shutdown()
        {
            _running = false;
            Watching = false;
            ChestId = ZDOID.None;
            _settings = null;
            _state = null;
            _loadError = null;
            _haveRevision = false;
            _timer = 0f;
            _missingChestWarned = false;
            _oldFormatWarned = false;
        }

        /// <summary>
        /// True only on a server after Init; HandleCommand and UpdateWatch depend on it.
        /// </summary>
        private static bool _running;
        private static string _loadError;
        private static HuntSettings _settings;
        private static HuntState _state;
        /// <summary>
        /// Stable hash of the configured trophy prefab, set in LoadSettings and compared against
        /// item hashes in TryCount.
        /// </summary>
        private static int _trophyHash;
        /// <summary>
        /// Data revision of the chest ZDO that was last processed; it is only meaningful while
        /// _haveRevision is true.
        /// </summary>
        private static uint _lastRevision;
        private static bool _haveRevision;
        private static float _timer;
        private static bool _missingChestWarned;
        private static bool _oldFormatWarned;

        /// <summary>
        /// Timer poll that runs only while Watching. The timer resets to zero rather than carrying
        /// over any excess. For example, with a 5-second interval and 0.02-second frames, Check
        /// runs on the frame where the total first reaches 5.
        /// </summary>
        public static void Tick(float deltaTime)
        {
            if (!Watching)
                return;
            _timer += deltaTime;
            // _settings is non-null here, because UpdateWatch sets Watching only when settings are
            // loaded.
            if (_timer < _settings.CheckIntervalSeconds)
                return;
            _timer = 0f;
            try
            {
                Check(null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Event Hunt: ошибка проверки сундука: " + ex);
            }
        }
        /// <summary>Данные сундука получены впервые или обновились.</summary>
        public static void OnChestData(ZDO zdo)
        {
            try
            {
                Check(zdo);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Event Hunt: ошибка разбора данных сундука: " + ex);
            }
        }
        /// <summary>
        /// A null zdo means the timer path, so the chest is looked up. The missing-chest warning is
        /// logged once until the chest is found again.
        /// </summary>
        private static void Check(ZDO zdo)
        {
            if (zdo == null)
                zdo = ResolveChest();
            if (zdo == null)
            {
                if (!_missingChestWarned)
                    Plugin.Log.LogWarning("Event Hunt: сундук " + _state.Chest.Prefab + " (" + _state.Chest.X.ToString("0.0") + ", "
                        + _state.Chest.Y.ToString("0.0") + ", " + _state.Chest.Z.ToString("0.0") + ") не найден (разрушен?)");
                _missingChestWarned = true;
                return;
            }
            _missingChestWarned = false;
            // An unchanged DataRevision means the contents are the same, so the chest is not
            // parsed again. The revision is stored before counting, so contents that fail to parse
            // are not retried until the ZDO changes.
            if (_haveRevision && zdo.DataRevision == _lastRevision)
                return;
            _lastRevision = zdo.DataRevision;
            _haveRevision = true;
            if (!TryCount(zdo, out int count))
                return;
            // The ZDO owner is taken as the player who changed the chest; the change is credited
            // to that player.
            string player = ResolvePlayer(zdo.GetOwner(), out long playerId, out string host);
            int before = _state.LastCount;
            // HuntTracker decides whether anything changed and whether progress or the goal moved;
            // this method only logs, saves and announces the result.
            var result = HuntTracker.Update(_state, count, player, _settings.Goal, DateTime.UtcNow, playerId, host);
            if (!result.Changed)
                return;
            // The format "+#;-#;0" prints the change with a sign, for example +3, -2 or 0.
            Plugin.Log.LogInfo("Event Hunt: в сундуке " + count + " (" + (count - before).ToString("+#;-#;0") + "), игрок " + player
                + ", прогресс " + _state.Best + " / " + _settings.Goal);
            Save();
            if (result.GoalReached)
            {
                Announce(HuntText.Format(_settings.VictoryMessage, _state.Best, _settings.Goal));
                Plugin.Log.LogInfo("Event Hunt: цель достигнута");
            }
            else if (result.ProgressIncreased)
                Announce(HuntText.Format(_settings.ProgressMessage, _state.Best, _settings.Goal));
            // Every completed hunt is offered for delivery; a second save happens only if the
            // delivery module changed the state.
            if (_state.Completed && DeliveryServer.EnqueueHunt(_state, _settings))
                Save();
        }
        /// <summary>
        /// Returns true with count 0 when the chest has no item data, or when the data is older
        /// than ItemBlob.MinVersion. Returns false only when reading throws, and callers treat
        /// false as "do not update progress".
        /// </summary>
        private static bool TryCount(ZDO zdo, out int count)
        {
            count = 0;
            var bytes = zdo.GetByteArray(ZDOVars.s_items);
            if (bytes == null)
                return true;
            try
            {
                var package = new ZPackage(bytes);
                int version = package.ReadInt();
                if (version < ItemBlob.MinVersion)
                {
                    if (!_oldFormatWarned)
                        Plugin.Log.LogWarning("Event Hunt: сундук в старом формате " + version + ", считаю 0");
                    _oldFormatWarned = true;
                    return true;
                }
                // The item count follows the version int. Every item must be read in order to
                // advance the package, even items that do not match.
                int n = package.ReadUShort();
                for (int i = 0; i < n; i++)
                {
                    var item = ItemDrop.ItemData.Load(package, Scratch, (Version.Item)version);
                    // A matching item adds its whole stack. For example, two matching stacks of 3
                    // and 2 give a count of 5.
                    if (HuntCounter.Matches(item, Scratch.m_quality, Scratch.m_worldLevel, Scratch.m_customData,
                        _trophyHash, _settings.TrophyQuality, _settings.TrophyWorldLevel, _state.Id))
                        count += Scratch.m_stack;
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Event Hunt: содержимое сундука не прочитано: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps a ZDO owner to a display name, a player id and a host. An owner of zero, or the
        /// server's own session, means the change has no player, so "неизвестно" is returned with
        /// id 0 and an empty host.
        /// </summary>
        private static string ResolvePlayer(long owner, out long playerId, out string host)
        {
            playerId = 0L;
            host = "";
            if (owner == 0 || owner == ZDOMan.GetSessionID())
                return "неизвестно";
            var peer = ZNet.instance?.GetPeer(owner);
            if (peer == null)
                return "неизвестно";
            playerId = DeliveryServer.PlayerIdOf(peer);
            host = DeliveryServer.HostOf(peer);
            return string.IsNullOrWhiteSpace(peer.m_playerName) ? "неизвестно" : peer.m_playerName;
        }
        /// <summary>
        /// Sends a center-screen message to every peer through the routed ShowMessage call with
        /// target 0. An empty text is skipped, so clearing a message in the settings turns that
        /// announcement off.
        /// </summary>
        private static void Announce(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            Plugin.Log.LogInfo("Event Hunt: объявление: " + text);
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, text });
        }

        public static string HandleCommand(string sub, ZDOID target)
        {
            if (!_running)
                return "eventhunt: модуль работает только на сервере";
            return sub switch
            {
                "setchest" => SetChest(target),
                "start" => Start(),
                "stop" => Stop(),
                "status" => Status(),
                _ => "eventhunt: неизвестная команда '" + sub + "'",
            };
        }
        /// <summary>
        /// The chest can only be changed while no event is running. The target must be a prefab
        /// with a Container and nothing that moves it, because the chest is found again later by
        /// its prefab and coordinates.
        /// </summary>
        private static string SetChest(ZDOID target)
        {
            if (_state == null)
                return "eventhunt setchest: " + (_loadError ?? "состояние не загружено");
            if (_state.Active)
                return "eventhunt setchest: ивент идёт, сначала eventhunt stop";
            if (target.IsNone())
                return "eventhunt setchest: наведите курсор на сундук";
            var zdo = ZDOMan.instance.GetZDO(target);
            if (zdo == null)
                return "eventhunt setchest: объект не найден на сервере";
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null || prefab.GetComponentInChildren<Container>(true) == null)
                return "eventhunt setchest: это не контейнер";
            if (prefab.GetComponentInChildren<Vagon>(true) != null || prefab.GetComponentInChildren<Ship>(true) != null
                || prefab.GetComponent<ZSyncTransform>() != null)
                return "eventhunt setchest: " + prefab.name + " передвигается (телега, корабль), нужен неподвижный сундук";
            var pos = zdo.GetPosition();
            _state.Chest = new HuntChest
            {
                UserId = target.UserID,
                Id = target.ID,
                Prefab = prefab.name,
                X = pos.x,
                Y = pos.y,
                Z = pos.z,
            };
            // UpdateWatch runs before Save, because ResolveChest may replace the saved UID with
            // the one it finds.
            UpdateWatch();
            Save();
            // The count is shown only as information; it does not change progress until the event
            // starts.
            TryCount(zdo, out int count);
            return "eventhunt setchest: сундук " + prefab.name + " (" + pos.x.ToString("0") + ", " + pos.y.ToString("0")
                + ", " + pos.z.ToString("0") + ") задан, засчитываемых трофеев в нём: " + count;
        }
        /// <summary>
        /// Reloads the settings file, so edits take effect at start; the old settings stay if
        /// parsing fails. A changed event id archives the old state and starts a new one before the
        /// chest is checked.
        /// </summary>
        private static string Start()
        {
            if (_state == null)
                return "eventhunt start: " + (_loadError ?? "состояние не загружено");
            if (_state.Active)
                return "eventhunt start: ивент уже идёт";
            if (!LoadSettings(out var error))
                return "eventhunt start: " + error + " (прежние настройки оставлены)";
            if (_state.Id != _settings.Id)
                SwitchEvent();
            if (_state.Chest == null)
                return "eventhunt start: сначала eventhunt setchest";
            var zdo = ResolveChest();
            if (zdo == null)
                return "eventhunt start: сундук не найден на сервере, задайте его заново";
            if (!TryCount(zdo, out int count))
                return "eventhunt start: содержимое сундука не прочитано";
            // Trophies already in the chest become the starting count. The reply text says these
            // are credited to no player.
            HuntTracker.Start(_state, count, DateTime.UtcNow);
            bool won = HuntTracker.CheckGoal(_state, _settings.Goal);
            // Records the current revision, so the next Check does not process the same contents
            // again as a change.
            _lastRevision = zdo.DataRevision;
            _haveRevision = true;
            UpdateWatch();
            Save();
            Plugin.Log.LogInfo("Event Hunt: запущен " + _state.Id + ", в сундуке " + count + ", прогресс " + _state.Best
                + " / " + _settings.Goal);
            Announce(HuntText.Format(_settings.StartMessage, _state.Best, _settings.Goal));
            if (won)
            {
                Announce(HuntText.Format(_settings.VictoryMessage, _state.Best, _settings.Goal));
                Plugin.Log.LogInfo("Event Hunt: цель достигнута");
            }
            if (DeliveryServer.EnqueueHunt(_state, _settings))
                Save();
            return "eventhunt start: ивент " + _state.Id + " идёт; в сундуке " + count + ", прогресс " + _state.Best
                + " / " + _settings.Goal
                + (count > 0 ? " (уже лежавшие трофеи записаны на «неизвестно»)" : "")
                + (won ? "; цель уже достигнута, объявлена победа" : "");
        }
        /// <summary>
        /// A stop after the goal was reached gives no stop announcement, since the victory was
        /// already announced.
        /// </summary>
        private static string Stop()
        {
            if (_state == null)
                return "eventhunt stop: " + (_loadError ?? "состояние не загружено");
            if (!_state.Active)
                return "eventhunt stop: ивент не запущен";
            HuntTracker.Stop(_state);
            UpdateWatch();
            Save();
            if (!_state.Completed)
                Announce(HuntText.Format(_settings.StopMessage, _state.Best, _settings.Goal));
            Plugin.Log.LogInfo("Event Hunt: остановлен " + _state.Id + ", прогресс " + _state.Best + " / " + _settings.Goal);
            return "eventhunt stop: ивент " + _state.Id + " остановлен, прогресс " + _state.Best + " / " + _settings.Goal;
        }
        /// <summary>
        /// Read-only report. It still calls ResolveChest, which can log and save an updated chest
        /// UID.
        /// </summary>
        private static string Status()
        {
            if (_state == null || _settings == null)
                return "eventhunt status: " + (_loadError ?? "состояние не загружено");
            var sb = new System.Text.StringBuilder();
            sb.Append("Ивент " + _state.Id + ": " + (_state.Active ? "идёт" : "остановлен") + (_state.Completed ? ", цель достигнута" : ""));
            sb.Append("\nПрогресс (максимум): " + _state.Best + " / " + _settings.Goal + ", сейчас в сундуке: " + _state.LastCount);
            sb.Append("\nТрофей: " + _settings.TrophyPrefab + ", уровень " + _settings.TrophyQuality
                + ", уровень мира " + _settings.TrophyWorldLevel + ", метка " + HuntTag.Key + "=" + _state.Id);
            // A settings id that differs from the running event's id does not take effect until
            // stop and start.
            if (_settings.Id != _state.Id)
                sb.Append("\nВ настройках уже id " + _settings.Id + ": он начнётся после eventhunt stop и eventhunt start");
            if (_state.Chest == null)
                sb.Append("\nСундук: не задан");
            else
            {
                bool exists = ResolveChest() != null;
                sb.Append("\nСундук: " + _state.Chest.Prefab + " (" + _state.Chest.X.ToString("0") + ", " + _state.Chest.Y.ToString("0")
                    + ", " + _state.Chest.Z.ToString("0") + ")" + (exists ? "" : " — НЕ НАЙДЕН"));
            }
            var participants = HuntTracker.Participants(_state);
            sb.Append("\nУчастники (" + participants.Count + "):");
            foreach (var pair in participants)
                sb.Append("\n  " + pair.Key + ": " + pair.Value);
            sb.Append("\nАвтовыдача: " + (_settings.AutoDeliver ? "включена" : "выключена")
                + ", награда " + _settings.RewardId + (_settings.AutoDeliver && !_state.Completed ? " (после победы)" : ""));
            var recipients = HuntDelivery.Recipients(_state);
            if (recipients.Count > 0)
            {
                sb.Append("\nПо персонажам (" + recipients.Count + "):");
                foreach (var pair in recipients)
                {
                    string info = DeliveryServer.DescribeHuntRecipient(pair.Key, _state.Id);
                    sb.Append("\n  " + pair.Value.Name + ": " + pair.Value.Count + (info.Length > 0 ? " — " + info : ""));
                }
            }
            // Contributions with no character id cannot be delivered automatically, so they are
            // listed for manual rewarding.
            var manual = HuntDelivery.ManualOnly(_state);
            if (manual.Count > 0)
            {
                sb.Append("\nБез ID персонажа (вклад до 0.5.11, выдать вручную " + _settings.RewardId + "):");
                foreach (var pair in manual)
                    sb.Append("\n  " + pair.Key + ": " + pair.Value);
            }
            var decreases = HuntTracker.LastDecreases(_state, StatusDecreases);
            if (decreases.Count > 0)
            {
                sb.Append("\nПоследние уменьшения (UTC):");
                foreach (var e in decreases)
                    sb.Append("\n  " + e.Time.ToString("yyyy-MM-dd HH:mm:ss") + " " + e.Delta + " (стало " + e.Count + "), " + e.Player);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Writes a default settings file when none exists and then parses it like any other file.
        /// Warnings are logged even on success, and only the first error is returned. _settings and
        /// _trophyHash change only on success.
        /// </summary>
        private static bool LoadSettings(out string error)
        {
            error = null;
            try
            {
                if (!System.IO.File.Exists(SettingsPath))
                {
                    WriteFile(SettingsPath, HuntSettingsJson.Serialize(HuntSettings.Default()));
                    Plugin.Log.LogInfo("Event Hunt: создан файл настроек по умолчанию " + SettingsPath);
                }
                var result = HuntSettingsJson.Parse(System.IO.File.ReadAllText(SettingsPath));
                foreach (string w in result.Warnings)
                    Plugin.Log.LogWarning("Event Hunt: " + w);
                if (!result.Success)
                {
                    error = "настройки " + SettingsPath + " не приняты: " + result.Errors[0];
                    return false;
                }
                _settings = result.Settings;
                _trophyHash = _settings.TrophyPrefab.GetStableHashCode();
                // A trophy prefab missing from ObjectDB is only warned about; counting then simply
                // never matches.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(_settings.TrophyPrefab) == null)
                    Plugin.Log.LogWarning("Event Hunt: предмет " + _settings.TrophyPrefab + " не найден в ObjectDB");
                return true;
            }
            catch (Exception ex)
            {
                error = "настройки " + SettingsPath + " не прочитаны: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Must run after LoadSettings, because a missing file creates a new state with the
        /// settings id. With a different id, an active event keeps running; an inactive one is
        /// archived and replaced.
        /// </summary>
        private static bool LoadState(out string error)
        {
            error = null;
            try
            {
                if (!System.IO.File.Exists(StatePath))
                {
                    _state = HuntState.New(_settings.Id);
                    return true;
                }
                var result = HuntStateJson.Parse(System.IO.File.ReadAllText(StatePath));
                if (!result.Success)
                {
                    error = "состояние " + StatePath + " не прочитано: " + result.Errors[0] + "; модуль отключён до исправления файла";
                    return false;
                }
                _state = result.State;
                if (_state.Id != _settings.Id)
                {
                    if (_state.Active)
                        Plugin.Log.LogWarning("Event Hunt: в настройках id " + _settings.Id + ", а идёт " + _state.Id
                            + "; ивент продолжается до eventhunt stop");
                    else
                        SwitchEvent();
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "состояние " + StatePath + " не прочитано: " + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Copies the state file to an archive name, adding ".2", ".3" and so on when needed. For
        /// example, if the file for id E1 exists, the next copy gets ".E1.2.json". The new state
        /// keeps the chest, so the same chest serves the next event.
        /// </summary>
        private static void SwitchEvent()
        {
            if (System.IO.File.Exists(StatePath))
            {
                var dest = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elralix.EventRewards.hunt.state." + _state.Id + ".json");
                for (int n = 2; System.IO.File.Exists(dest); n++)
                    dest = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elralix.EventRewards.hunt.state." + _state.Id + "." + n + ".json");
                System.IO.File.Copy(StatePath, dest);
                Plugin.Log.LogInfo("Event Hunt: новый ивент " + _settings.Id + "; состояние " + _state.Id + " сохранено в " + dest);
            }
            else
                Plugin.Log.LogInfo("Event Hunt: новый ивент " + _settings.Id + " (файла состояния " + _state.Id + " не было)");
            var chest = _state.Chest;
            _state = HuntState.New(_settings.Id);
            _state.Chest = chest;
            Save();
        }

        /// <summary>
        /// Save failures are only logged, so the in-memory state continues and may differ from the
        /// file until the next successful save.
        /// </summary>
        private static void Save()
        {
            try
            {
                WriteFile(StatePath, HuntStateJson.Serialize(_state));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Event Hunt: состояние не сохранено в " + StatePath + ": " + ex.Message);
            }
        }

        private static void WriteFile(string path, string text)
        {
            ServerFiles.WriteAtomic(path, text);
        }

        /// <summary>ZDO сундука: сначала по сохранённому UID, иначе ближайший по имени и координатам.</summary>
        private static ZDO ResolveChest()
        {
            var c = _state?.Chest;
            if (c == null || ZDOMan.instance == null)
                return null;
            int prefabHash = c.Prefab.GetStableHashCode();
            var at = new Vector3(c.X, c.Y, c.Z);
            // A cached ZDOID is used only if its prefab matches and it is still within range.
            // Otherwise the chest's zone is searched for the nearest ZDO with the same prefab.
            var byId = ChestId.IsNone() ? null : ZDOMan.instance.GetZDO(ChestId);
            if (byId != null && byId.GetPrefab() == prefabHash && (byId.GetPosition() - at).sqrMagnitude <= ChestMatchDistance * ChestMatchDistance)
                return byId;
            ZDO best = null;
            float bestDist = ChestMatchDistance * ChestMatchDistance;
            SearchBuffer.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, true), SearchBuffer, null);
            foreach (var candidate in SearchBuffer)
            {
                if (candidate.GetPrefab() != prefabHash)
                    continue;
                float dist = (candidate.GetPosition() - at).sqrMagnitude;
                // Uses squared distance. A candidate 0.3 units away (0.09) is accepted; one 0.6
                // units away (0.36) is rejected. Nearer matches replace earlier ones.
                if (dist > bestDist)
                    continue;
                best = candidate;
                bestDist = dist;
            }
            SearchBuffer.Clear();
            if (best == null)
                return null;
            ChestId = best.m_uid;
            // Clears the stored revision so that the next Check recounts the chest that was found.
            _haveRevision = false;
            // The UID is saved only when it changed, so repeated lookups do not write the file.
            if (c.UserId != ChestId.UserID || c.Id != ChestId.ID)
            {
                c.UserId = ChestId.UserID;
                c.Id = ChestId.ID;
                Save();
            }
            Plugin.Log.LogInfo("Event Hunt: сундук " + c.Prefab + " найден, ZDOID " + ChestId);
            return best;
        }
        /// <summary>ZDOID сохранённого сундука без поиска по миру.</summary>
        private static ZDOID ChestFromState()
        {
            return _state?.Chest != null ? new ZDOID(_state.Chest.UserId, _state.Chest.Id) : ZDOID.None;
        }

        /// <summary>Следим только во время ивента и только когда сундук задан.</summary>
        private static void UpdateWatch()
        {
            // Starts from the saved UID and lets ResolveChest correct it. ChestId is cleared when
            // the chest cannot be found. Resetting the timer delays the next poll by a full
            // interval.
            ChestId = ChestFromState();
            if (_running && _state?.Chest != null && ResolveChest() == null)
                ChestId = ZDOID.None;
            Watching = _running && _settings != null && _state != null && _state.Active && _state.Chest != null;
            _timer = 0f;
            if (!Watching)
                _haveRevision = false;
        }
    }
}

/*
 * Runs the server side of reward revocation. On a server, `Init` loads the revocation list from a
 * JSON file in the config folder; every public entry point does nothing until then and checks
 * `Running`. `OnCheck` sends each online peer its set of revoked ids, and `HandleReport` counts
 * what clients say they removed from themselves. `Update`, once per frame, saves a dirty list
 * every ten seconds, polls ownership requests and advances a storage pass: `BeginPass` sets it up,
 * `Step` walks sectors through `Visit`, and `ProcessContainer` or `ProcessGround` removes tagged
 * items. `Shutdown` saves and clears all shared static state.
 */
namespace EventRewards;

using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

// Сторона сервера для изъятия наград: ведёт список изъятий в отдельном файле, рассылает
// его клиентам, принимает их отчёты и сам проверяет хранилища (сундуки, могилы,
// выпавшие предметы) по одному проходу за несколько кадров.
internal static class RevocationServer
{
    /// <summary>
    /// Delay after `Init` before the first scheduled pass, so the world has time to load.
    /// </summary>
    private const float FirstScanDelaySeconds = 10f;
    /// <summary>
    /// Retry delay after a pass that deferred or requested ownership, after a failed pass, and
    /// after an ownership request times out.
    /// </summary>
    private const float DeferredRetrySeconds = 60f;

    // Если владение не отдали за это время, запрос снимается с очереди.
    private const float OwnershipTimeoutSeconds = 10f;
    /// <summary>
    /// Cap on outstanding ownership requests; once reached, more containers are only counted as
    /// deferred.
    /// </summary>
    private const int MaxPendingOwnership = 32;

    /// <summary>
    /// `Update` saves a dirty list at most once per this interval, and a failed save is retried on
    /// the same schedule.
    /// </summary>
    private const float SaveIntervalSeconds = 10f;

    // Доля кадра одного прохода.
    private const double FrameBudgetMs = 1.5;

    // Не больше пяти отчётов на пира за 60 с.
    private const int MaxReportsPerWindow = 5;
    /// <summary>
    /// With `MaxReportsPerWindow`, this limits non-empty reports per sender peer; empty
    /// acknowledgements are not counted.
    /// </summary>
    private const double ReportWindowSeconds = 60d;

    /// <summary>
    /// Null until `Init` loads successfully; each use sits behind a `Running` check.
    /// </summary>
    private static RevocationList _list;
    /// <summary>
    /// Kept so `HandleCommand` can tell the admin why revocation is off.
    /// </summary>
    private static string _loadError;
    /// <summary>
    /// Set by any counter change; cleared only by a successful `Save`.
    /// </summary>
    private static bool _dirty;
    /// <summary>
    /// Suppresses repeated save-error logs until a save succeeds again.
    /// </summary>
    private static bool _saveFailed;
    private static float _lastSave;

    /// <summary>
    /// True while a pass is spread across frames; `_scanRequested` makes `Update` start or restart
    /// a pass at once.
    /// </summary>
    private static bool _scanning;
    private static bool _scanRequested;
    private static long _budgetTicks;          // FrameBudgetMs в тактах таймера
    private static float _nextScanAt;          // realtimeSinceStartup
    /// <summary>
    /// Per-pass counters, reset by `BeginPass` and summarised by `Step` at the end of the pass.
    /// </summary>
    private static int _passRemoved;
    private static int _passDeferred;
    private static int _passRequested;
    private static int _passTagged;
    private static int _passErrors;
    private static float _passStarted;
    /// <summary>
    /// Prefab hash sets built lazily by `CollectPrefabs` on the first pass and dropped by
    /// `Shutdown`.
    /// </summary>
    private static HashSet<int> _containerPrefabs;
    private static HashSet<int> _movingPrefabs;
    private static HashSet<int> _gravePrefabs;
    private static HashSet<int> _requestablePrefabs;
    /// <summary>
    /// `Shutdown` does not reset this, so the missing-field error is logged once per process.
    /// </summary>
    private static bool _sectorsWarned;

    /// <summary>
    /// Peer uid to the key of the id set last sent to it, so the set is resent only when it
    /// changes.
    /// </summary>
    private static readonly Dictionary<long, string> SentKeys = new();
    /// <summary>
    /// Peers known to hold their current list, either the local player or one that sent any report;
    /// `Revoke` lists online targets not in this set.
    /// </summary>
    private static readonly HashSet<long> Confirmed = new();
    private static readonly RateLimiter Reports = new(MaxReportsPerWindow, ReportWindowSeconds);
    /// <summary>
    /// At most one warning per key every 30 s; `Update` errors use key 0 and report warnings use
    /// the sender's uid.
    /// </summary>
    private static readonly RateLimiter Warnings = new(1, 30d);
    /// <summary>
    /// Objects already warned about, so a broken object logs once until `Shutdown`.
    /// </summary>
    private static readonly HashSet<ZDOID> BrokenWarned = new();
    private static readonly SectorCursor Cursor = new();   // курсор обхода секторов
    private static readonly Stopwatch Budget = new();
    /// <summary>
    /// Starts true so the first pass always logs its summary; `BeginPass` ORs in a pending request
    /// and `Step` clears it.
    /// </summary>
    private static bool _passVerbose = true;

    // Префабы выпадающих наград, собираются заново в начале каждого прохода.
    private static readonly HashSet<int> GroundPrefabs = new();

    // Контейнеры, на которых проход запросил владение, по ZDOID; значение — время запроса.
    private static readonly Dictionary<ZDOID, float> PendingOwnership = new();
    /// <summary>
    /// A reusable copy of the pending keys, because `PollOwnership` removes entries while
    /// iterating.
    /// </summary>
    private static readonly List<ZDOID> PendingScratch = new();
    /// <summary>
    /// The delegates are created once and reused by every `Step`.
    /// </summary>
    private static readonly System.Action<ZDO> VisitAction = Visit;
    /// <summary>
    /// `Step` restarts `Budget` just before walking, so this measures only the current frame's
    /// share.
    /// </summary>
    private static readonly System.Func<bool> OverBudget = () => Budget.ElapsedTicks > _budgetTicks;

    /// <summary>
    /// Accessor for `ZDOMan`'s private per-sector object lists; null if the field is missing, which
    /// disables scanning.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors = SectorsRef();

    public static string FilePath =>
        System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elralix.EventRewards.revocations.json");

    public static bool Running { get; private set; }

    /// <summary>
    /// Returns null instead of throwing when `AccessTools` cannot find the field; `BeginPass`
    /// checks for it.
    /// </summary>
    private static AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorsRef()
    {
        try
        {
            return AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Calls `Shutdown` first so a repeated `Init` starts from clean state. On a client, or when
    /// the file fails to load, `Running` stays false and only the load error is kept.
    /// </summary>
    public static void Init()
    {
        Shutdown();

        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        var load = RevocationStore.Load(FilePath);
        foreach (var warning in load.Warnings)
        {
            Plugin.Log.LogWarning($"Event Rewards: {warning}");
        }

        if (!load.Ok)
        {
            _loadError = load.Error;
            Plugin.Log.LogError($"Event Rewards: {load.Error}; изъятие наград отключено до исправления файла");
            return;
        }

        _list = load.List;
        Running = true;

        // A list recovered from another source is saved at once, so the file exists again.
        if (load.Recovered)
        {
            Plugin.Log.LogWarning($"Event Rewards: файла {FilePath} нет — список изъятий восстановлен из {load.RecoveredFrom}; " +
                $"номера продолжатся с #{_list.NextN}");
            Save();
        }

        // Converts the budget to stopwatch ticks; for example, at 10,000,000 ticks per second, 1.5
        // ms is 15,000 ticks.
        _budgetTicks = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000d);
        _nextScanAt = Time.realtimeSinceStartup + FirstScanDelaySeconds;

        var active = _list.Active().Count;
        if (active > 0)
        {
            Plugin.Log.LogInfo($"Event Rewards: действующих изъятий {active}");
        }
    }

    /// <summary>
    /// Saves before `_list` is nulled, because `Save` writes `_list`; the clears that follow reset
    /// every per-session collection.
    /// </summary>
    public static void Shutdown()
    {
        if (Running && _dirty)
        {
            Save();
        }

        Running = false;
        _list = null;
        _loadError = null;
        _dirty = false;
        _saveFailed = false;
        SentKeys.Clear();
        Confirmed.Clear();
        BrokenWarned.Clear();
        _scanning = false;
        _scanRequested = false;
        Cursor.Reset();
        _passVerbose = true;
        _containerPrefabs = null;
        _movingPrefabs = null;
        _gravePrefabs = null;
        _requestablePrefabs = null;
        GroundPrefabs.Clear();
        PendingOwnership.Clear();
    }

    /// <summary>
    /// `_lastSave` is set before the attempt, so after a failure `Update` waits a full interval
    /// before retrying. The error is logged once per failure streak, recovery is logged once, and
    /// the bool result feeds command replies.
    /// </summary>
    private static bool Save()
    {
        _lastSave = Time.realtimeSinceStartup;
        try
        {
            RevocationStore.Save(FilePath, _list);
            if (_saveFailed)
            {
                Plugin.Log.LogInfo("Event Rewards: список изъятий снова сохраняется");
            }

            _saveFailed = false;
            _dirty = false;
            return true;
        }
        catch (System.Exception ex)
        {
            if (!_saveFailed)
            {
                Plugin.Log.LogError($"Event Rewards: список изъятий не сохранён в {FilePath}: {ex.Message}");
            }

            _saveFailed = true;
            _dirty = true;
            return false;
        }
    }

    /// <summary>
    /// Logs the text only if the rate limiter grants a slot for this key; otherwise the warning is
    /// dropped silently.
    /// </summary>
    private static void Warn(long key, string text)
    {
        if (Warnings.TryAcquire(key, Time.realtimeSinceStartup))
        {
            Plugin.Log.LogWarning(text);
        }
    }

    /// <summary>
    /// Шлёт каждому пиру его список изъятий, если состав сменился с последней отправки;
    /// локальному игроку список передаётся в процессе напрямую.
    /// </summary>
    public static void OnCheck(IEnumerable<DeliveryServer.OnlineCharacter> online)
    {
        if (!Running)
        {
            return;
        }

        // Peers seen in this call; any peer missing here is forgotten below.
        var currentIds = new HashSet<long>();
        foreach (var character in online)
        {
            currentIds.Add(character.PeerUid);
            var searchIds = _list.IdsForPlayer(character.PlayerId);
            // The key stands for the player's id set, so a new or cancelled revocation changes it
            // and causes a resend on the next check.
            var key = RevocationList.Key(searchIds);
            if (!SentKeys.TryGetValue(character.PeerUid, out var sent) || sent != key)
            {
                SentKeys[character.PeerUid] = key;
                // For the local player the ids are set in-process and treated as confirmed at
                // once.
                if (character.Local)
                {
                    // Локальный сервер — этот процесс: отправлять нечего, доставка
                    // подтверждена по построению.
                    RevocationClient.SetIds(searchIds);
                    Confirmed.Add(character.PeerUid);
                }
                else
                {
                    // A remote peer counts as confirmed only when its report, even an empty one,
                    // arrives in `HandleReport`.
                    RewardNetwork.SendRevocations(character.PeerUid, searchIds);
                }
            }
        }

        // ушедших забыть, чтобы вернувшийся получил состав заново
        foreach (var peer in SentKeys.Keys.Where(k => !currentIds.Contains(k)).ToList())
        {
            // Dropping the confirmation too makes `Revoke` list a returning peer as awaiting until
            // it confirms again.
            SentKeys.Remove(peer);
            Confirmed.Remove(peer);
        }
    }

    /// <summary>
    /// Отчёт клиента об изъятых у него наградах; пустой отчёт только подтверждает получение списка.
    /// </summary>
    public static void HandleReport(long sender, List<KeyValuePair<string, int>> pairs)
    {
        if (!Running)
        {
            return;
        }

        // An empty report is just an acknowledgement: it is not rate-limited and only marks the
        // sender as confirmed.
        if (pairs == null || pairs.Count == 0)
        {
            Confirmed.Add(sender);
            return;
        }

        var now = Time.realtimeSinceStartup;
        // Over the limit, for example a sixth report within 60 s, the whole report is dropped
        // without confirming.
        if (!Reports.TryAcquire(sender, now))
        {
            Warn(sender, $"Отчёты об изъятии от {sender}: больше {MaxReportsPerWindow} за {ReportWindowSeconds} с, лишние пропускаются");
            return;
        }

        Confirmed.Add(sender);

        // A confirmed sender that does not map to an online character has its counts ignored.
        if (!DeliveryServer.TryGetOnlineByPeer(sender, out var character))
        {
            Warn(sender, $"Отчёт об изъятии от {sender}: персонаж не опознан (нет в списке игроков или чужая платформа), пропущен");
            return;
        }

        var skipped = new List<string>();
        // Pairs not revoked for this player go into `skipped` and are only warned about.
        var accepted = RevocationReport.Accept(_list, character.PlayerId, pairs, skipped);
        if (skipped.Count > 0)
        {
            Warn(sender, $"Отчёт об изъятии от {PlayerCode.Format(character.Code)} {RewardLoss.Sanitize(character.Name)}: " +
                $"{string.Join(", ", skipped.Select(RewardLoss.Sanitize))} у него не изымается — пропущено");
        }

        if (accepted.Count == 0)
        {
            return;
        }

        foreach (var hit in accepted)
        {
            hit.Entry.RemovedFromPlayers += hit.Count;
        }

        Plugin.Log.LogInfo(RevocationText.PlayerRemovalLog(character.Name, character.Code, accepted));

        // `_dirty` is set even when nothing remains to announce, because the removal counters
        // above have changed.
        var announce = RevocationReport.TakeUnannounced(accepted, character.PlayerId);
        _dirty = true;
        if (announce.Count == 0)
        {
            return;
        }

        // Falls back to the raw reward id when the catalog has no such reward.
        var names = announce.Select(a => ServerCatalog.Current.TryGet(a.RewardId, out var r) ? r.Name : a.RewardId).ToList();
        var message = RevocationText.FormatMessage(PluginConfig.RevocationMessage.Value, character.Name, names);
        // An empty formatted message suppresses every announcement.
        if (message.Length == 0)
        {
            return;
        }

        var announceEvent = PluginConfig.AnnounceRevocation.Value;

        var rpc = ZRoutedRpc.instance;
        if (rpc != null && ZNet.instance != null)
        {
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null)
                {
                    continue;
                }

                // With announcing on, every peer gets a centre message; otherwise only the
                // reporting peer does.
                if (announceEvent || peer.m_uid == sender)
                {
                    rpc.InvokeRoutedRPC(peer.m_uid, "ShowMessage", (int) MessageHud.MessageType.Center, message);
                }
            }
        }

        // On a non-dedicated server the host player sees the message here, under the same rule:
        // always when announcing, else only when the report came from this session.
        if (ZNet.instance != null && !ZNet.instance.IsDedicated() &&
            (announceEvent || sender == ZDOMan.GetSessionID()))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message);
        }
    }

    /// <summary>
    /// `unrevoke` goes to `Unrevoke`; a lone `list` argument prints the list; anything else,
    /// including `list` followed by a second argument, is treated as a revoke.
    /// </summary>
    public static string HandleCommand(string sub, string arg1, string arg2)
    {
        if (!Running)
        {
            return $"eventreward {sub}: {_loadError ?? "работает только на сервере"}";
        }

        if (sub == "unrevoke")
        {
            return Unrevoke(arg1);
        }

        if (string.Equals(arg1?.Trim(), "list", System.StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(arg2))
        {
            return RevocationText.List(_list, ServerCatalog.Current, ServerOffset());
        }

        return Revoke(arg1, arg2);
    }

    private static string Revoke(string idList, string target)
    {
        // `Validate` returns error text or null; a null `named` means no specific target.
        var validation = RevokeCommand.Validate(idList, target, ServerCatalog.Current, DeliveryServer.Roster, out var ids, out var named);
        if (validation != null)
        {
            return $"eventreward revoke: {validation}";
        }

        // Без адресата запись действует для всех игроков.
        long playerId = named != null ? named.PlayerId : 0L;
        // The entry is saved immediately, and the save result appears in the reply.
        var entry = _list.Add(ids, playerId, named?.Code ?? 0, named?.Name ?? "", System.DateTime.UtcNow);
        var saved = Save();
        Plugin.Log.LogInfo(RevocationText.CreatedLog(entry));
        // Makes the next `Update` start a storage pass, or restart one that is running.
        RequestScan();

        // Queued deliveries of the same rewards are only reported, not cancelled.
        var pending = DeliveryServer.PendingWith(ids, playerId);
        var deliveryWarning = pending.Count == 0 ? ""
            : $"В очереди доставки ждут записи с этими наградами: {string.Join(", ", pending.Select(n => $"#{n}"))} — " +
              "изъятие их не отменяет (eventreward cancel <№>)";

        // Remote online targets that have not yet confirmed their current list, for all players
        // when `playerId` is 0.
        var awaiting = DeliveryServer.OnlineCharacters()
            .Where(c => !c.Local && (playerId == 0L || c.PlayerId == playerId) && !Confirmed.Contains(c.PeerUid))
            .ToList();
        var online = awaiting.Select(c => $"{PlayerCode.Format(c.Code)} {RewardLoss.Sanitize(c.Name)}").ToList();

        return RevocationText.RevokeReply(entry, ServerCatalog.Current, playerId != 0L && DeliveryServer.IsOnline(playerId),
            saved, deliveryWarning, online);
    }

    private static string Unrevoke(string arg)
    {
        var parsed = RevokeCommand.ParseUnrevoke(new[] { arg ?? "" });
        if (!parsed.Ok)
        {
            return $"eventreward unrevoke: {parsed.Error}";
        }

        // The entry is read before `Cancel`, so the log and reply can describe it whatever the
        // outcome.
        _list.TryGet(parsed.N, out var entry);
        var outcome = _list.Cancel(parsed.N, System.DateTime.UtcNow);
        // Starts true so a non-Ok outcome, which does not save, does not report a save failure.
        var saved = true;
        if (outcome == UnrevokeResult.Ok)
        {
            saved = Save();
            Plugin.Log.LogInfo(RevocationText.CancelledLog(entry));
        }

        return RevocationText.UnrevokeReply(entry, outcome, ServerOffset(), saved);
    }

    private static System.TimeSpan ServerOffset()
    {
        // The server's current UTC offset, used to show times in local time.
        return System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.UtcNow);
    }

    private static void RequestScan()
    {
        _scanRequested = true;
    }

    /// <summary>Полный проход идёт частями: за кадр — не больше бюджета кадра.</summary>
    public static void Update()
    {
        // Nothing runs until the world's object manager and scene exist.
        if (!Running || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        // Autosave of counters changed by reports and removals.
        if (_dirty && now - _lastSave >= SaveIntervalSeconds)
        {
            Save();
        }

        try
        {
            // очередь запросов владения живёт между проходами
            if (PendingOwnership.Count > 0)
            {
                // Polled every frame, even between passes and when no pass is scheduled.
                PollOwnership(now);
            }

            if (!_scanning)
            {
                // With no active entries, a pending request is discarded rather than kept.
                if (!_list.HasActive)
                {
                    _scanRequested = false;
                    return;
                }

                // Waits for the scheduled time unless a revoke asked for a pass.
                if (!_scanRequested && now < _nextScanAt)
                {
                    return;
                }

                BeginPass();
                if (!_scanning)
                {
                    // `BeginPass` leaves `_scanning` false when the sector field is missing.
                    return;
                }
            }
            else if (_scanRequested)
            {
                // A request during a pass restarts it from the first sector, with ground prefabs
                // rebuilt from the new list.
                BeginPass();
            }

            Step();
        }
        catch (System.Exception ex)
        {
            // Any exception abandons the pass and schedules a retry in 60 s.
            _scanning = false;
            _nextScanAt = now + DeferredRetrySeconds;
            Warn(0, $"Event Rewards: ошибка проверки хранилищ для изъятия: {ex.Message}");
        }
    }

    private static void BeginPass()
    {
        // A requested pass always logs its summary, even if nothing is found.
        _passVerbose |= _scanRequested;
        _scanRequested = false;

        if (Sectors == null)
        {
            if (!_sectorsWarned)
            {
                Plugin.Log.LogError("Event Rewards: поле ZDOMan.m_objectsBySector не найдено — хранилища не проверяются");
            }

            _sectorsWarned = true;
            // Stops scheduled passes for good; a later requested pass returns here again.
            _nextScanAt = float.MaxValue;
            return;
        }

        if (_containerPrefabs == null)
        {
            CollectPrefabs();
        }

        // Rebuilt every pass because the set of revoked ids can change between passes.
        GroundPrefabs.Clear();
        foreach (var id in _list.IdsForStorage())
        {
            if (ServerCatalog.Current.TryGet(id, out var def))
            {
                GroundPrefabs.Add(def.BasePrefab.GetStableHashCode());
            }
        }

        _scanning = true;
        Cursor.Reset();
        _passRemoved = 0;
        _passDeferred = 0;
        _passRequested = 0;
        _passTagged = 0;
        _passErrors = 0;
        _passStarted = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Collects every prefab with a `Container` in its children, keyed by the stable hash of its
    /// name. Moving ones have a `ZSyncTransform` on the root and graves have a `TombStone`.
    /// </summary>
    private static void CollectPrefabs()
    {
        _containerPrefabs = new HashSet<int>();
        _movingPrefabs = new HashSet<int>();
        _gravePrefabs = new HashSet<int>();
        _requestablePrefabs = new HashSet<int>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            var container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            if (container == null)
            {
                continue;
            }

            var hash = prefab.name.GetStableHashCode();
            _containerPrefabs.Add(hash);
            if (prefab.GetComponent<ZSyncTransform>() != null)
            {
                _movingPrefabs.Add(hash);
            }

            if (prefab.GetComponent<TombStone>() != null)
            {
                _gravePrefabs.Add(hash);
            }

            // `&&` binds tighter than `||`, so a prefab is requestable if public, or if private
            // and built as a `Piece`.
            if (container.m_privacy == Container.PrivacySetting.Public ||
                container.m_privacy == Container.PrivacySetting.Private &&
                prefab.GetComponentInChildren<Piece>(true) != null)
            {
                _requestablePrefabs.Add(hash);
            }
        }

        Plugin.Log.LogInfo($"Event Rewards: изъятие проверяет хранилища: префабов с инвентарём {_containerPrefabs.Count} " +
            $"(из них подвижных {_movingPrefabs.Count}, надгробий {_gravePrefabs.Count}, " +
            $"с запросом владения {_requestablePrefabs.Count})");
    }

    private static void Step()
    {
        // `Walk` calls `Visit` for each object until `OverBudget` returns true, and the cursor
        // keeps its place for the next frame.
        var sectors = Sectors.Invoke(ZDOMan.instance);
        Budget.Restart();
        Cursor.Walk(sectors, VisitAction, OverBudget);
        Budget.Stop();

        if (!Cursor.Done(sectors.Length))
        {
            return;
        }

        _scanning = false;

        // If any container was deferred or needed ownership, the next pass comes in 60 s;
        // otherwise after the configured minutes, for example 5 minutes giving 300 s.
        var deferred = _passDeferred > 0 || _passRequested > 0;
        _nextScanAt = Time.realtimeSinceStartup +
            (deferred ? DeferredRetrySeconds : PluginConfig.RevocationRescanMinutes.Value * 60f);

        // Quiet passes with nothing to report log nothing unless marked verbose.
        if (_passRemoved > 0 || deferred || _passErrors > 0 || _passVerbose)
        {
            Plugin.Log.LogInfo($"Event Rewards: проверка хранилищ для изъятия за {Time.realtimeSinceStartup - _passStarted:0.0} с: " +
                $"хранилищ с наградами {_passTagged}, изъято {_passRemoved}" +
                (_passRequested > 0 ? $", запрошено владение {_passRequested}" : "") +
                (_passDeferred > 0 ? $", отложено (открыты или в пути) {_passDeferred}" : "") +
                (_passErrors > 0 ? $", пропущено с ошибкой {_passErrors}" : "") +
                (deferred ? $" — повтор через {DeferredRetrySeconds:0} с" : ""));
        }

        _passVerbose = false;
    }

    /// <summary>
    /// Container prefabs are checked first, so a container whose prefab is also a reward base
    /// prefab is handled as a container.
    /// </summary>
    private static void Visit(ZDO zdo)
    {
        try
        {
            var prefab = zdo.GetPrefab();
            if (_containerPrefabs.Contains(prefab))
            {
                ProcessContainer(zdo, prefab, false);
            }
            else if (GroundPrefabs.Contains(prefab))
            {
                ProcessGround(zdo);
            }
        }
        catch (System.Exception ex)
        {
            // Errors are counted for the summary, but each object is warned about only once.
            _passErrors++;
            if (BrokenWarned.Add(zdo.m_uid))
            {
                Plugin.Log.LogWarning($"Event Rewards: изъятие: объект {zdo.m_uid} пропущен — {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private static void ProcessGround(ZDO zdo)
    {
        if (!zdo.IsValid())
        {
            return;
        }

        // A cheap byte search for the tag comes before a full parse.
        var bytes = zdo.GetByteArray(ZDOVars.s_itemData, null);
        if (!ItemBlob.ContainsBytes(bytes, ItemBlob.TagKeyBytes))
        {
            return;
        }

        if (!ItemBlob.TryParseSingle(bytes, out var item, out _) || item.RewardId == null)
        {
            return;
        }

        // Ground items have no grave, so 0 is passed as the grave owner.
        var entry = _list.EntryForStored(item.RewardId, item.OwnerId, 0L);
        if (entry == null)
        {
            return;
        }

        var place = "предмет на земле " + Coordinates(zdo);
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);

        // A stack of 0 is still counted as one removed item.
        var count = System.Math.Max(1, item.Stack);
        entry.RemovedFromStorage += count;
        _passRemoved += count;
        _dirty = true;
        Plugin.Log.LogInfo(RevocationText.StorageRemovalLog(place,
            new[] { new KeyValuePair<string, int>(item.RewardId, count) }, entry.N));
    }

    private static void ProcessContainer(ZDO zdo, int prefab, bool fromPending)
    {
        if (!zdo.IsValid())
        {
            return;
        }

        // Untagged inventories are skipped before being counted as tagged.
        var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        if (!ItemBlob.ContainsBytes(bytes, ItemBlob.TagKeyBytes))
        {
            return;
        }

        // A revisit after ownership was granted does not count the container twice.
        if (!fromPending)
        {
            _passTagged++;
        }

        // Владелец могилы берётся у самой могилы.
        var graveOwner = _gravePrefabs.Contains(prefab) ? zdo.GetLong(ZDOVars.s_owner, 0L) : 0L;

        // Returns an error, or null `Data` when nothing matched, or the edited inventory bytes.
        var edit = ItemBlob.RemoveTagged(bytes, item => _list.EntryForStored(item.RewardId, item.OwnerId, graveOwner) != null);
        if (edit.Error != null)
        {
            if (BrokenWarned.Add(zdo.m_uid))
            {
                Plugin.Log.LogWarning($"Event Rewards: изъятие: {Place(zdo, prefab)} не изменено — {edit.Error}");
            }

            return;
        }

        if (edit.Data == null)
        {
            return;
        }

        var owner = zdo.GetOwner();
        var ownerOnline = zdo.HasOwner() && ZNet.instance != null && ZNet.instance.GetPeer(owner) != null;
        // Decides from ownership, the owner being online, movement and the open flag whether to
        // write now, defer, or first request ownership.
        var write = StoragePolicy.Decide(zdo.HasOwner(), owner, ZDOMan.GetSessionID(), ownerOnline,
            _movingPrefabs.Contains(prefab), zdo.GetInt(ZDOVars.s_inUse, 0) != 0);
        // The edit is dropped; the container is edited again once ownership arrives.
        if (write == ContainerWrite.RequestOwnership)
        {
            RequestOwnership(zdo, prefab, owner);
            return;
        }

        if (write == ContainerWrite.Defer)
        {
            _passDeferred++;
            return;
        }

        // The inventory is written only when the policy allows a direct write.
        zdo.Set(ZDOVars.s_items, edit.Data);

        // Removed items are grouped by the entry that matched them, so each entry gets its own
        // count and log line.
        foreach (var group in edit.RemovedItems.GroupBy(item => _list.EntryForStored(item.RewardId, item.OwnerId, graveOwner)))
        {
            if (group.Key == null)
            {
                continue;
            }

            var counts = RevocationMatch.Count(group, item => item.RewardId, item => item.Stack);
            group.Key.RemovedFromStorage += counts.Sum(pair => pair.Value);
            Plugin.Log.LogInfo(RevocationText.StorageRemovalLog(Place(zdo, prefab), counts, group.Key.N));
        }

        // The pass total comes from the edit's own removed counts.
        _passRemoved += edit.Removed.Values.Sum();
        _dirty = true;
    }

    /// <summary>
    /// Does nothing if a request is already pending. Non-requestable prefabs, a full queue or a
    /// missing RPC instance count as deferred.
    /// </summary>
    private static void RequestOwnership(ZDO zdo, int prefab, long owner)
    {
        if (PendingOwnership.ContainsKey(zdo.m_uid))
        {
            return;
        }

        if (!_requestablePrefabs.Contains(prefab) || PendingOwnership.Count >= MaxPendingOwnership ||
            ZRoutedRpc.instance == null)
        {
            _passDeferred++;
            return;
        }

        PendingOwnership[zdo.m_uid] = Time.realtimeSinceStartup;
        _passRequested++;

        var creator = zdo.GetLong(ZDOVars.s_creator, 0L);
        // Sends the open request to the current owner with the creator id; `PollOwnership` later
        // checks whether the owner became this session.
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_RequestOpen", creator);
    }

    private static void PollOwnership(float now)
    {
        var session = ZDOMan.GetSessionID();
        PendingScratch.Clear();
        // Iterates over a copy because entries are removed inside the loop.
        PendingScratch.AddRange(PendingOwnership.Keys);

        foreach (var pending in PendingScratch)
        {
            var zdo = ZDOMan.instance.GetZDO(pending);
            // Objects that are gone or invalid are simply dropped from the queue.
            if (zdo == null || !zdo.IsValid())
            {
                PendingOwnership.Remove(pending);
                continue;
            }

            if (zdo.GetOwner() == session)
            {
                // Removed before processing, so a failure is not retried every frame.
                PendingOwnership.Remove(pending);
                try
                {
                    ProcessContainer(zdo, zdo.GetPrefab(), true);
                }
                catch (System.Exception ex)
                {
                    if (BrokenWarned.Add(pending))
                    {
                        Plugin.Log.LogWarning($"Event Rewards: изъятие: объект {pending} пропущен — {ex.Message}");
                    }
                }
            }
            else if (now - PendingOwnership[pending] > OwnershipTimeoutSeconds)
            {
                // After 10 s without ownership the request is dropped; between passes, the next
                // pass is pulled forward to at most 60 s away.
                PendingOwnership.Remove(pending);
                if (!_scanning)
                {
                    // `Min` keeps an earlier schedule that is already set.
                    _nextScanAt = System.Math.Min(_nextScanAt, now + DeferredRetrySeconds);
                }
            }
        }
    }

    private static string Place(ZDO zdo, int prefab)
    {
        // Uses the prefab name when the scene knows it, otherwise the numeric hash.
        var template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        return $"{(template != null ? template.name : prefab.ToString())} {Coordinates(zdo)}";
    }

    private static string Coordinates(ZDO zdo)
    {
        var position = zdo.GetPosition();
        // Only x and z, rounded to whole units; height is left out.
        return $"({position.x:0}, {position.z:0})";
    }
}

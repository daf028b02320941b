using System.Collections;
using System.Linq;
using MelonLoader;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace BrineRo;

/// <summary>
/// One property raid: the squad breaks in, searches the property, arrests whoever it catches
/// and withdraws. Runs entirely in coroutines.
/// </summary>
internal static class Raids
{
    /// <summary>
    /// Where SWAT stand by between raids — somewhere in the city the player never has a reason to go.
    /// </summary>
    public static readonly Vector3 Staging = new(-50f, 1.06f, 70f);

    /// <summary>A player this close to an officer is spotted and marked wanted.</summary>
    private const float SightRange = 16f;

    /// <summary>Inside this, an officer makes the arrest.</summary>
    private const float ArrestRange = 2.2f;

    /// <summary>
    /// Seconds between chase updates; also the main loop's tick.
    /// </summary>
    private const float ChaseRefresh = 0.5f;
    /// <summary>
    /// Seconds an officer waits after being sent to a waypoint before it may get the next one.
    /// </summary>
    private const float RetargetDelay = 2.5f;
    private const int MaxWaypoints = 16;
    private const string SpeedControl = "brinero_raid";
    private const float RaidSpeed = 0.85f;
    /// <summary>
    /// Seconds to wait for the server to spawn officers before staging whichever exist.
    /// </summary>
    private const float StageTimeout = 30f;
    /// <summary>
    /// Seconds a raid lasts at least, even with an empty property, before it may end early.
    /// </summary>
    private const float MinimumSweep = 20f;

    private static readonly System.Random Rng = new();

    public static bool Running { get; private set; }

    private static readonly List<SwatOfficer> Squad = new();
    /// <summary>
    /// Each door's earlier NPC-openable flag is kept so withdrawing restores it, not just true.
    /// </summary>
    private static readonly List<(DoorController Door, bool WasOpenable)> Doors = new();

    /// <summary>Runs one raid to completion.</summary>
    public static void Start(Property property)
    {
        // Only one raid at a time; a second call while one runs is dropped.
        if (Running) return;
        Running = true;

        // Runs through the guard so the squad and doors are restored even if the raid throws or
        // stops early.
        MelonCoroutines.Start(Guarded(property));
    }

    private static IEnumerator Guarded(Property property)
    {
        try
        {
            // Stepping the inner iterator by hand keeps it inside the try, so its failures still
            // reach the finally.
            var run = Run(property);
            while (run.MoveNext()) yield return run.Current;
        }
        finally
        {
            // however the raid ends, the squad and the doors are put back
            if (Squad.Count > 0 || Doors.Count > 0) Withdraw();
            // Cleared last, after Withdraw, so a new raid can't start while cleanup is still
            // running.
            Running = false;
        }
    }

    /// <summary>
    /// Stands the SWAT officers down once the server has spawned them.
    /// </summary>
    public static void Stage()
    {
        MelonCoroutines.Start(StageWhenSpawned());
    }

    private static IEnumerator StageWhenSpawned()
    {
        // server objects don't exist until the server's own scene has loaded
        float deadline = Time.realtimeSinceStartup + StageTimeout;
        // Exits on the deadline too, so officers that never spawn don't block staging.
        while (Time.realtimeSinceStartup < deadline
            && !S1API.Entities.NPC.All.OfType<SwatOfficer>().All(Spawned))
            yield return new WaitForSeconds(1f);

        // Staging mid-raid would hide and stop the active squad.
        if (Running) yield break; // a raid already owns them

        foreach (var officer in S1API.Entities.NPC.All.OfType<SwatOfficer>().Where(Spawned))
            Deploy(officer, deployed: false, gun: "");

        Core.Debug($"Staged {S1API.Entities.NPC.All.OfType<SwatOfficer>().Count(Spawned)} SWAT officers.");

        Heat.HookNpcs();
    }

    private static IEnumerator Run(Property property)
    {
        string name = property.PropertyName;
        Core.Debug($"Raid on {name} in {Settings.RaidCountdown}s.");

        // The countdown is only sent to the notifier here; the raid itself waits out the same
        // interval.
        Vance.Notify("", "", $"raid:{Settings.RaidCountdown}:{name}");
        yield return new WaitForSeconds(Settings.RaidCountdown);

        Breach(property);

        var waypoints = Waypoints(property);
        var spotted = new HashSet<string>();
        var arrested = new HashSet<string>();

        // when each officer may next be sent somewhere new
        var nextMove = new Dictionary<SwatOfficer, float>();

        float end = Time.time + Settings.RaidDuration;
        int visited = 0;
        float diagnoseAt = Time.time + 1.5f;
        float minimumEnd = Time.time + MinimumSweep;
        // Ends on the time limit, or at once if no officer could be deployed.
        while (Time.time < end && Squad.Count > 0)
        {
            var targets = Targets(property, arrested);

            foreach (var officer in Squad)
            {
                var (player, distance) = targets
                    .Select(p => (Player: p, Distance: Vector3.Distance(officer.Position, p.transform.position)))
                    .Where(t => t.Distance <= SightRange)
                    .OrderBy(t => t.Distance)
                    .FirstOrDefault();

                if (player != null)
                {
                    spotted.Add(player.PlayerCode);

                    // The HashSet add succeeds once per player, so each arrest is reported a
                    // single time even when several officers are in range.
                    if (distance <= ArrestRange && arrested.Add(player.PlayerCode))
                    {
                        Safely(() => officer.Movement.FacePoint(player.transform.position));
                        Vance.Notify("", player.PlayerCode, "arrest");
                        Core.Debug($"{officer.FullName} arrested {player.PlayerCode} in {name}.");
                    }
                    else
                    {
                        Reach(officer, player.transform.position);
                        // Chasing pushes the waypoint timer back, so the officer doesn't wander
                        // off right after losing sight.
                        nextMove[officer] = Time.time + ChaseRefresh;
                    }
                }
                else if (visited < waypoints.Count && !Moving(officer)
                    && (!nextMove.TryGetValue(officer, out float t) || Time.time >= t))
                {
                    // Waypoints are shared across the squad: each is handed to only one officer,
                    // in order.
                    Reach(officer, waypoints[visited++]);
                    nextMove[officer] = Time.time + RetargetDelay;
                }
            }

            // once, soon after the breach: log each officer's movement state
            if (diagnoseAt > 0f && Time.time >= diagnoseAt)
            {
                // Zero marks the diagnosis as done, so it runs only once per raid.
                diagnoseAt = 0f;
                Diagnose(property, waypoints);
            }

            // everyone's looked around and nobody's left inside to arrest
            if (targets.Count == 0 && visited >= waypoints.Count
                && Time.time >= minimumEnd
                && !Squad.Any(Moving) && nextMove.Values.All(t => Time.time >= t))
                break;

            yield return new WaitForSeconds(ChaseRefresh);
        }

        // whoever was spotted but got away is wanted
        foreach (var id in spotted.Except(arrested))
            Vance.Notify("", id, "wanted");

        Withdraw();
        Heat.FinishRaid(property, spotted.Count > 0);
    }

    /// <summary>
    /// Deploys the squad around the property's entrance and opens the doors near the property.
    /// </summary>
    private static void Breach(Property property)
    {
        var entrance = property.SpawnPoint.position;
        string gun = GunPath();

        // Sorting by ID makes the same officers get picked each raid when there are more than
        // needed.
        var staged = S1API.Entities.NPC.All.OfType<SwatOfficer>()
            .Where(Spawned)
            .OrderBy(o => o.ID)
            .Take(Settings.RaidOfficers)
            .ToList();

        for (int i = 0; i < staged.Count; i++)
        {
            // Spaces officers evenly on a 1.5-unit circle; with 4 officers, angles are 0, 90, 180
            // and 270 degrees.
            float angle = i * Mathf.PI * 2f / staged.Count;
            Deploy(staged[i], deployed: true, gun);
            var officer = staged[i];
            Safely(() => Live(officer).Movement.Warp(entrance + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.5f));
            Squad.Add(staged[i]);
        }

        if (Squad.Count == 0)
            Core.Log.Warning("No SWAT officers were available for the raid.");

        foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorController>())
        {
            if (door == null || !Near(property, door.transform)) continue;

            Doors.Add((door, door.OpenableByNPCs));
            door.OpenableByNPCs = true;
            // Opened from the server so every client sees the property opened up.
            door.SetIsOpen_Server(true, EDoorSide.Exterior, false);
        }

        Core.Debug($"Breached {property.PropertyName} with {Squad.Count} officers, {Doors.Count} doors opened.");
    }

    private static void Diagnose(Property property, List<Vector3> waypoints)
    {
        if (!Settings.DebugLogs) return;

        Core.Debug($"Raid waypoints: {waypoints.Count}. Players inside: {Targets(property, new()).Count}.");
        foreach (var officer in Squad)
        {
            var agent = Live(officer)?.Movement._agent;
            string state = agent == null ? "no agent."
                : $"enabled {agent.enabled}, on navmesh {agent.isOnNavMesh}, stopped {agent.isOnNavMesh && agent.isStopped}, "
                    + $"path {agent.hasPath}, speed {agent.speed:0.0}, moving {Moving(officer)}.";
            Core.Debug($"{officer.FullName}: {state}");
        }
    }

    private static void Deploy(SwatOfficer officer, bool deployed, string gun)
    {
        var npc = Live(officer);
        if (npc is null) return;

        // keep the officer's conversation out of the player's messages
        var conversation = npc.MSGConversation;
        if (conversation is not null && conversation.uiCreated)
            conversation.SetEntryVisibility(false);

        if (deployed)
        {
            Safely(() => npc.Movement.SetAgentEnabled(true));

            // An empty path means no police gun was found, and the officer keeps what he holds.
            if (gun.Length > 0) npc.SetEquippable_Networked_Return(null, gun);

            npc.SendEquippableMessage_Networked(null, "Raise");
            // Registered under a fixed key so standing down removes exactly this speed limit.
            officer.Movement.AddSpeedControl(SpeedControl, 60, RaidSpeed);
        }
        else
        {
            npc.SendEquippableMessage_Networked(null, "Lower");
            npc.SetEquippable_Networked_Return(null, "");
            officer.Movement.RemoveSpeedControl(SpeedControl);

            Safely(() => npc.Movement.Stop());
        }

        // Staged officers are hidden; deployed ones are shown.
        npc.SetVisible(deployed, true);
    }

    /// <summary>
    /// Null once the officer's object is destroyed; callers skip such officers.
    /// </summary>
    private static NPC Live(SwatOfficer officer) =>
        officer.gameObject == null ? null : officer.gameObject.GetComponent<NPC>();

    private static bool Moving(SwatOfficer officer)
    {
        // officers the server hasn't spawned yet have no movement component
        try { return Live(officer)?.Movement.IsMoving == true; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Sends a unit to a place it can actually reach.
    /// </summary>
    /// <remarks>
    /// Tries the target itself, then the nearest navmesh point to it, then the opened doors nearest
    /// to it; if none is reachable, the unit is sent to the target anyway.
    /// </remarks>
    private static void Reach(SwatOfficer officer, Vector3 target)
    {
        var npc = Live(officer);
        if (npc is null) return;

        var candidates = new List<Vector3> { target };
        // Snaps a target within 3 units onto the navmesh, for targets standing off walkable
        // ground.
        if (NavMesh.SamplePosition(target, out var onMesh, 3f, NavMesh.AllAreas))
            candidates.Add(onMesh.position);
        // Doors nearest the target come first as fallbacks, which often connect inside and
        // outside.
        candidates.AddRange(Doors
            .Where(d => d.Door != null)
            .Select(d => d.Door.transform.position)
            .OrderBy(p => Vector3.Distance(p, target)));

        foreach (var point in candidates)
        {
            bool reachable = false;
            // Reachability failures count as unreachable, not as errors.
            Safely(() => reachable = npc.Movement.CanGetTo(point, ArrestRange));
            if (reachable) { Go(officer, point); return; }
        }

        Core.Debug($"{officer.FullName} can't find a route towards {target}.");
        // With no reachable candidate, the officer is still sent, so he isn't left standing idle.
        Go(officer, target);
    }

    private static void Go(SwatOfficer officer, Vector3 destination)
    {
        Safely(() => Live(officer)?.Movement.SetDestination(destination));
    }

    /// <summary>
    /// Runs an NPC movement call, swallowing whatever it throws.
    /// </summary>
    private static void Safely(Action action)
    {
        try { action(); }
        catch (Exception e) { Core.Debug($"Raid officer action failed: {e.Message}"); }
    }

    private static bool Spawned(SwatOfficer officer) =>
        (Live(officer)?.IsSpawned).GetValueOrDefault();

    /// <summary>The first police officer's gun, for the squad to carry.</summary>
    private static string GunPath()
    {
        foreach (var officer in PoliceOfficer.Officers)
            if (officer != null && officer.GunPrefab != null)
                return officer.GunPrefab.AssetPath;

        // An empty path tells Deploy to leave the officer's equipment alone.
        return "";
    }

    private static List<Player> Targets(Property property, HashSet<string> arrested)
    {
        var targets = new List<Player>();
        foreach (var player in Player.PlayerList)
            if (player != null && !arrested.Contains(player.PlayerCode)
                && property.DoBoundsContainPoint(player.transform.position))
                targets.Add(player);

        return targets;
    }

    /// <summary>
    /// Where the squad goes: the opened doors first, then up to MaxWaypoints spots inside the
    /// property, in random order — the interior and NPC spawn points, employee idle points and
    /// buildable items.
    /// </summary>
    private static List<Vector3> Waypoints(Property property)
    {
        var points = new List<Vector3>();

        if (property.InteriorSpawnPoint != null) points.Add(property.InteriorSpawnPoint.position);
        if (property.NPCSpawnPoint != null) points.Add(property.NPCSpawnPoint.position);

        foreach (var transform in property.EmployeeIdlePoints)
            if (transform != null) points.Add(transform.position);

        foreach (var item in property.BuildableItems)
            if (item != null) points.Add(item.transform.position);

        // Only points inside the property bounds; points outside would lead the squad off the
        // property.
        var spots = points.Where(property.DoBoundsContainPoint);

        return Doors.Where(d => d.Door != null).Select(d => d.Door.transform.position)
            .Concat(spots.OrderBy(_ => Rng.Next()).Take(MaxWaypoints))
            .ToList();
    }

    /// <summary>A door in the doorway or just inside it, whichever side the property bounds sit on.</summary>
    private static bool Near(Property property, Transform door)
    {
        var point = door.position;
        // Checks 1.5 units in four directions, because a door's pivot can sit just outside the
        // bounds on either side.
        return property.DoBoundsContainPoint(point)
            || property.DoBoundsContainPoint(point + door.forward * 1.5f)
            || property.DoBoundsContainPoint(point - door.forward * 1.5f)
            || property.DoBoundsContainPoint(point + door.right * 1.5f)
            || property.DoBoundsContainPoint(point - door.right * 1.5f);
    }

    /// <summary>Closes everything we opened and stands the squad down.</summary>
    private static void Withdraw()
    {
        foreach (var (door, wasOpenable) in Doors)
        {
            if (door == null) continue;

            door.SetIsOpen_Server(false, EDoorSide.Exterior, false);
            // Restores each door's own earlier flag instead of forcing it off.
            door.OpenableByNPCs = wasOpenable;
        }

        foreach (var officer in Squad)
            Deploy(officer, deployed: false, gun: "");

        // Cleared only after every officer is stood down, since the loops above read these lists.
        Doors.Clear();
        Squad.Clear();
    }
}

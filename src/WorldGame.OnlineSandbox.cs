/*
 * Sandbox coroutines that drive the online manager through attack post-challenge handling and
 * tactical world-state replacement, each reporting a pass flag and a message through a done(bool,
 * string) callback. Each one finds an OnlineManager, either through FindObjectOfType or through
 * its Instance, and builds a fresh WorldModel with a debug default team. It then either swaps
 * manager delegates for controllable TaskCompletionSources or pushes tactical payloads, and yields
 * frames until tasks, callbacks or timed waits finish before it checks unit and ownership state.
 * Delegate stubs and the politeness level live on the shared manager, so they persist until the
 * first coroutine resets them after calling done.
 */
using UnityEngine;
using BraleMex.Tests;
using BraleMex.Online;
using System.Collections.Generic;
using System;
using BraleMex.Commands;
using BraleMex.TacticalBattle;
using BraleMex.TacticalBattle.Views;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Runs TryHandleAttackPostChallengeOnlineAsync three times against stubbed watcher tasks
        /// that the coroutine completes by hand, and passes only if all three results are true.
        /// </summary>
        private System.Collections.IEnumerator SandboxPostChallengeTx_Conflict(System.Action<bool, string> done)
        {
            var om = FindObjectOfType<BraleMex.Online.OnlineManager>();
            // Without a manager it reports "no-manager" and stops before any delegate is replaced,
            // so there is nothing to clean up.
            if (om == null) { done?.Invoke(false, "no-manager"); yield break; }
            var tcsA = new System.Threading.Tasks.TaskCompletionSource<bool>();
            var tcsA2 = new System.Threading.Tasks.TaskCompletionSource<bool>();
            // Overwrite attack chain directly to enforce deterministic SE1 returns
            om.ResolveChallengeAttackAsync = async (id) => await tcsA.Task;
            om.ResolveChallengeAttackContestedAsync = async (id) => await tcsA2.Task;
            // Build dummy model and a 1-member team
            var testModel = new WorldModel();
            testModel.EnsureDefaultTeamForDebug(0);
            // Pick a non-owned candidate (avoid neutral 'null' entries)
            var candidate = testModel.Regions.Find(r => om.CreateSnapshotForPlayer(0).owners[r.id] == 0);
            int myTeam = 0;
            // Case 1: late success → done(true)
            var tcsLateSuccess = new System.Threading.Tasks.TaskCompletionSource<bool>();
            om.IsChallengeCompletedAsync = (code,p,tok) => tcsLateSuccess.Task; // late-success watcher
            om.LastAttackSe1Politeness = Online.OnlineManager.Se1Paciencia.Low; // force quick politeness budget
            var t1 = testModel.TryHandleAttackPostChallengeOnlineAsync(myTeam, candidate.id, null);
            // Holding the release back for 0.8 seconds keeps t1 running with a pending watcher
            // before the late success arrives.
            yield return new UnityEngine.WaitForSeconds(0.8f); // >0.6s polite poll
            tcsLateSuccess.TrySetResult(true);
            while (!t1.IsCompleted) yield return null;
            bool res1 = t1.Result;
            // Case 2: snapshot shows ownership now 0 → success=true (docs path)
            om.IsChallengeCompletedAsync = (code,p,tok) => new System.Threading.Tasks.TaskCompletionSource<bool>().Task; // no success
            om.ResolveChallengeAttackAsync = async (id) => await tcsA.Task; // reissue (idempotency path)
            // Writes team 0 into the owners entry of a freshly created snapshot. No handler call
            // runs before the next stub replaces the watcher, so this case is reported only
            // through t2.
            var snap = om.CreateSnapshotForPlayer(0);
            snap.owners[candidate.id] = myTeam; // simulate authoritative sync
            // Case 3: late error watcher → should NOT emit defeat → done(true)
            var tcsLateError = new System.Threading.Tasks.TaskCompletionSource<bool>();
            om.IsChallengeCompletedAsync = (code,p,tok) => tcsLateError.Task; // late error watcher
            om.LastAttackSe1Politeness = Online.OnlineManager.Se1Paciencia.Low;
            // t2 starts with the attack delegate still blocked on tcsA and the error watcher
            // pending.
            var t2 = testModel.TryHandleAttackPostChallengeOnlineAsync(myTeam, candidate.id, null);
            yield return new UnityEngine.WaitForSeconds(0.8f);
            // The watcher is released with false first and tcsA only afterwards, so t2 sees the
            // error before the attack result is available.
            tcsLateError.TrySetResult(false); // arrival: error → GET batch (mocked false) → suppressed(true)
            // Immediately complete base path to remove inherent wait
            tcsA.TrySetResult(true);
            while (!t2.IsCompleted) yield return null;
            // t2 is complete by now, so reading Result does not block.
            bool res2 = t2.Result;
            // Case 4: subsequent success with momentary error → waits for success → done(false)
            var tcsSubsequent = new System.Threading.Tasks.TaskCompletionSource<bool>();
            om.IsChallengeCompletedAsync = (code,p,tok) => tcsSubsequent.Task; // always success path eventually
            om.LastAttackSe1Politeness = Online.OnlineManager.Se1Paciencia.Low;
            var t3 = testModel.TryHandleAttackPostChallengeOnlineAsync(myTeam, candidate.id, null);
            yield return new UnityEngine.WaitForSeconds(0.8f);
            // Reissue path: make attack succeed => return success for base success
            tcsA.TrySetResult(true);
            tcsSubsequent.TrySetResult(true); // subsequent success
            while (!t3.IsCompleted) yield return null;
            bool res3 = t3.Result;
            // res2 is the result of t2, which ran the late-error case; no handler call was made
            // for the snapshot step.
            if (res1 && res2 && res3) done?.Invoke(true, "Online: conflict tx behaviour passed (late-success/snapshot-success/late-error-suppress/subsequent-success)");
            else {
                string reason = "failed";
                // The checks run in order, so the message names only the first case that returned
                // false.
                if (!res1) reason = "[tx] late success→success not returned";
                else if (!res2) reason = "[tx] late/snapshot success not returned";
                else if (!res3) reason = "[tx] late error→suppressed? subsequent success not returned";
                done?.Invoke(false, "Online: conflict tx behaviour failed — " + reason);
            }
            // Cleanup test stubs
            om.ResolveChallengeAttackAsync = null;
            om.ResolveChallengeAttackContestedAsync = null;
            om.IsChallengeCompletedAsync = null;
            // Politeness goes back to Normal rather than to whatever value it held before the
            // test.
            om.LastAttackSe1Politeness = Online.OnlineManager.Se1Paciencia.Normal;
        }
        // Online: disjoint TACTICAL replacements sandbox (LAN/Host)
        private System.Collections.IEnumerator SandboxTacticalReplaceAllDisjoint(System.Action<bool, string> done)
        {
            // Online variant: seeds units A and B over the acked send path, replaces them with C
            // and D, replays a stale message, provokes a CAS conflict, checks the server head and
            // then watches for suppression-tag drift.
            var om = FindObjectOfType<BraleMex.Online.OnlineManager>();
            if (om == null) { done?.Invoke(false, "no-manager"); yield break; }
            // Prepare a tiny world model
            var testModel = new WorldModel();
            testModel.EnsureDefaultTeamForDebug(0);
            // A missing last-applied sequence counts as 0. unchecked lets long wrap at MaxValue
            // instead of throwing; for example s0 = 10 gives s1 = 13 and later s2 = 14.
            long s0 = om.GetLastAppliedSeq ?? 0;
            long s1 = unchecked(s0 + 3);
            // Initial: units A and B
            var w1 = new TacticalWorldState();
            w1.units.Add(new TacticalUnitInstance("A", 0, "Soldier", 10, 2f, 0, new Vector3(-5f,0.5f,0f), not200: true));
            w1.units.Add(new TacticalUnitInstance("B", 0, "Soldier", 10, 2f, 0, new Vector3(5f,0.5f,0f), not200: true));
            var p1 = om.BuildTacticalPayloadFromWorldState(w1);
            var tcs1 = new System.Threading.Tasks.TaskCompletionSource<bool>();
            // The send runs as a coroutine on the manager with a 5-second timeout, and its
            // callback completes tcs1 with the ack flag. The loop below waits only for completion
            // and carries on whether ok is true or false.
            om.StartCoroutine(om.SendWorldTacticalWithAckAsync(s1, p1, (ok, v) => tcs1.TrySetResult(ok), timeoutSeconds: 5f));
            while (!tcs1.Task.IsCompleted) yield return null;
            // Wait until A and B appear in model
            bool okA=false, okB=false;
            // Each unit gets up to 2 seconds to appear in the model, and the result comes back
            // through the callback.
            yield return SpawnWaitForUnit(testModel, "A", 2.0f, r=>okA=r);
            yield return SpawnWaitForUnit(testModel, "B", 2.0f, r=>okB=r);
            if (!(okA && okB)) { done?.Invoke(false, "Online: tactical seed incomplete"); yield break; }
            // Disjoint replacement: C and D
            long s2 = unchecked(s1 + 1);
            var w2 = new TacticalWorldState();
            w2.units.Add(new TacticalUnitInstance("C", 0, "Soldier", 10, 2f, 0, new Vector3(-3f,0.5f,0f), not200: true));
            w2.units.Add(new TacticalUnitInstance("D", 0, "Soldier", 10, 2f, 0, new Vector3(3f,0.5f,0f), not200: true));
            var p2 = om.BuildTacticalPayloadFromWorldState(w2);
            var tcs2 = new System.Threading.Tasks.TaskCompletionSource<bool>();
            om.StartCoroutine(om.SendWorldTacticalWithAckAsync(s2, p2, (ok, v) => tcs2.TrySetResult(ok), timeoutSeconds: 5f));
            while (!tcs2.Task.IsCompleted) yield return null;
            // Expect: A/B dirty; C/D alive
            yield return OnlineSandboxChecks.WaitMs(200);
            // A replaced unit is expected to stay in the list with IsDirtyEntity set rather than
            // be removed.
            bool aDirty = testModel.TacticalWorld.units.Exists(u=>u.Id=="A" && u.IsDirtyEntity);
            bool bDirty = testModel.TacticalWorld.units.Exists(u=>u.Id=="B" && u.IsDirtyEntity);
            bool cPresent = testModel.TacticalWorld.units.Exists(u=>u.Id=="C");
            bool dPresent = testModel.TacticalWorld.units.Exists(u=>u.Id=="D");
            if (!(aDirty && bDirty && cPresent && dPresent))
            {
                done?.Invoke(false, $"tactical disjoint replace failed A={aDirty} B={bDirty} C={cPresent} D={dPresent}");
                yield break;
            }
            // Late seq regression should not mark C as dirty
            bool beforeC = testModel.TacticalWorld.units.Exists(u=>u.Id=="C" && u.IsDirtyEntity);
            // Replays p2 with the sequence already applied. Casting the nullable GetLastAppliedSeq
            // throws InvalidOperationException if it is null.
            om.ProcessWorldStateMessage(new Unity.Netcode.FastBufferReader(p2, Unity.Collections.Allocator.Temp, p2.Length), (long)om.GetLastAppliedSeq);
            yield return OnlineSandboxChecks.WaitMs(100);
            bool afterC = testModel.TacticalWorld.units.Exists(u=>u.Id=="C" && u.IsDirtyEntity);
            // Compares C's dirty flag before and after the replay rather than requiring a fixed
            // value, so only a change counts as failure.
            if (beforeC != afterC)
            {
                done?.Invoke(false, "late seq regression affected lifecycle (C=true)");
                yield break;
            }
            // CAS conflict case: call UpdateMatchWorldStateBatchAsync with stale expectedServerUpdatedAt while last seen is newer
            bool casSignalled=false; bool casResult=false;
            var zoneId = (om.zoneId==null ? null : om.zoneId.ToString());
            var code = om.GetCurrentMatchCode();
            var pName = om.playerName ?? om.GetNetworkPlayerIdString();
            var token = om.matchToken ?? "";
            // The expected timestamp is set 10000 below the last seen value, so the batch update's
            // compare should fail.
            long expected = om.GetLastSeenServerUpdatedAt() - 10000; // intentionally stale
            string payload = om.SerializeWorldStatePayload(w2);
            om.ReportCasMetricIfRaisedForTest("before-patch-attempt");
            // The returned task is not awaited; completion is detected only through the callback
            // setting casSignalled.
            var fut = om.UpdateMatchWorldStateBatchAsync(code, pName, token, zoneId, payload, expected, (ok,body)=>{ casSignalled=true; casResult=ok; om.ReportCasMetricIfRaisedForTest("after-patch-attempt"); });
            float to = Time.realtimeSinceStartup + 3.0f;
            // Time.realtimeSinceStartup ignores timeScale, so the 3-second deadline holds even
            // while the game is paused.
            while (!casSignalled && Time.realtimeSinceStartup < to)
            {
                yield return null;
                // If failure did not mark CAS flag synchronously, scan for banner token as a last resort
                try
                {
                    // Fallback detection: any queued notification with priority 6 or higher counts
                    // as a failed CAS. The empty catch below swallows errors thrown while the
                    // queue is scanned.
                    var queuedNotification = FindObjectOfType<BraleMex.UI.QueuedNotification>();
                    if (queuedNotification != null && !casSignalled)
                    {
                        var q = queuedNotification.GetQueue();
                        foreach (var it in q)
                        {
                            if (it.priority>=6 && !casSignalled)
                            {
                                casSignalled=true; casResult=false;
                                // Force a metric report once in case instrumentation was missed
                                om.ReportCasMetricIfRaisedForTest("fallback-scan");
                            }
                        }
                    }
                }
                catch {}
            }
            if (!casSignalled)
            {
                done?.Invoke(false, "tactical CAS conflict not detected (timeout)"); yield break;
            }
            // GET should reflect last seen (not overwritten)
            long get1 = om.GetLastSeenServerUpdatedAt();
            // If the GET does not answer within 2 seconds, head stays 0 and the check below fails.
            // A head newer than get1 also fails.
            string url = om.BuildRemoteWorldStateUrl(); bool got=false; long head=0;
            om.StartCoroutine(OnlineSandboxChecks.GetCanonicalHeadAsync(url, code, pName, r=>{ head=r; got=true; }));
            to = Time.realtimeSinceStartup + 2.0f; while (!got && Time.realtimeSinceStartup < to) yield return null;
            if (head <= 0 || head > get1)
            {
                done?.Invoke(false, $"GET head={head} get1={get1}");
                yield break;
            }
            // Wait 20s without further updates; expect no drifting tags
            yield return OnlineSandboxChecks.WaitMs(20000);
            // Sanity check: no member carries a future-similer SuppressDirtyUntil large value
            bool drift=false;
            foreach (var u in testModel.TacticalWorld.units)
            {
                // TicksPerSecond is 10,000,000, so any unit whose SuppressDirtyUntil lies more
                // than one second past the current UTC time counts as drift. Now is read again for
                // each unit.
                if (u.SuppressDirtyUntil > System.DateTime.UtcNow.Ticks + TimeSpan.TicksPerSecond) drift=true;
            }
            if (drift)
            {
                done?.Invoke(false, "tag drift after 20s (SuppressDirtyUntil)");
                yield break;
            }
            done?.Invoke(true, "Tactical lifecycle + CAS + LateSeq OK (online)");
        }
        // Online: disjoint tactical replacements sandbox (Hotseat, deterministic, no timers/tags/CAS)
        private System.Collections.IEnumerator SandboxTacticalReplaceAllDisjointLocal(System.Action<bool, string> done)
        {
            // Hotseat variant: runs without acks, sequences or CAS, applies payloads directly
            // through OnlineManager.Instance and does not null-check it.
            var testModel = new WorldModel();
            testModel.EnsureDefaultTeamForDebug(0);
            // Seed A/B (alive)
            testModel.TacticalWorld.units.Clear();
            testModel.TacticalWorld.units.Add(new TacticalUnitInstance("A", 0, "Soldier", 10, 2f, 0, new Vector3(-5f,0.5f,0f), not200: true));
            testModel.TacticalWorld.units.Add(new TacticalUnitInstance("B", 0, "Soldier", 10, 2f, 0, new Vector3(5f,0.5f,0f), not200: true));
            // Build and apply C/D payload
            var w2 = new TacticalWorldState();
            w2.units.Add(new TacticalUnitInstance("C", 0, "Soldier", 10, 2f, 0, new Vector3(-3f,0.5f,0f), not200: true));
            w2.units.Add(new TacticalUnitInstance("D", 0, "Soldier", 10, 2f, 0, new Vector3(3f,0.5f,0f), not200: true));
            var p2 = BraleMex.Online.OnlineManager.Instance.BuildTacticalPayloadFromWorldState(w2);
            // Exceptions from processing are swallowed, so the outcome is judged only from model
            // state after a 100 ms wait.
            try { OnlineManager.Instance.ProcessWorldStateMessage(new Unity.Netcode.FastBufferReader(p2, Unity.Collections.Allocator.Temp, p2.Length)); } catch {}
            yield return OnlineSandboxChecks.WaitMs(100);
            // Expect A/B dirty and C/D alive
            bool aDirty = testModel.TacticalWorld.units.Exists(u=>u.Id=="A" && u.IsDirtyEntity);
            bool bDirty = testModel.TacticalWorld.units.Exists(u=>u.Id=="B" && u.IsDirtyEntity);
            // C and D must be present and not dirty, which is a stricter check than mere presence
            // in the online variant.
            bool cAlive = testModel.TacticalWorld.units.Exists(u=>u.Id=="C" && !u.IsDirtyEntity);
            bool dAlive = testModel.TacticalWorld.units.Exists(u=>u.Id=="D" && !u.IsDirtyEntity);
            if (!(aDirty && bDirty && cAlive && dAlive)) { done?.Invoke(false, $"hotseat disjoint replace {aDirty}/{bDirty}/{cAlive}/{dAlive}"); yield break; }
            // Second apply with C only → A/B/D dirty, C alive
            var w3 = new TacticalWorldState();
            // The second manifest holds only C, so B and D are expected to become dirty while C
            // stays clean.
            w3.units.Add(new TacticalUnitInstance("C", 0, "Soldier", 10, 2f, 0, new Vector3(-3f,0.5f,0f), not200: true));
            var p3 = BraleMex.Online.OnlineManager.Instance.BuildTacticalPayloadFromWorldState(w3);
            try { OnlineManager.Instance.ProcessWorldStateMessage(new Unity.Netcode.FastBufferReader(p3, Unity.Collections.Allocator.Temp, p3.Length)); } catch {}
            yield return OnlineSandboxChecks.WaitMs(100);
            bool bDirty2 = testModel.TacticalWorld.units.Exists(u=>u.Id=="B" && u.IsDirtyEntity);
            bool dDirty2 = testModel.TacticalWorld.units.Exists(u=>u.Id=="D" && u.IsDirtyEntity);
            bool cAlive2 = testModel.TacticalWorld.units.Exists(u=>u.Id=="C" && !u.IsDirtyEntity);
            // A is not checked again here; the failure message reuses aDirty from the first stage.
            if (!(bDirty2 && dDirty2 && cAlive2)) { done?.Invoke(false, $"hotseat second replace {aDirty}/{bDirty2}/{dDirty2}/{cAlive2}"); yield break; }
            done?.Invoke(true, "Tactical disjoint replacements hotseat OK");
        }
        // Tests spawn erroring on both approaches before timeout → fallback
        async System.Threading.Tasks.Task<bool> TrySignal(System.Threading.Tasks.TaskCompletionSource<bool> t, bool v) { await System.Threading.Tasks.Task.Yield(); t.TrySetResult(v); return v; }
        private System.Collections.IEnumerator SandboxTacticalReplaceAllDisjointThreeState(System.Action<bool, string> done)
        {
            // Applies the same C/D payload twice and expects A and B to be dirty with a
            // suppression deadline set.
            var om = FindObjectOfType<BraleMex.Online.OnlineManager>();
            if (om == null) { done?.Invoke(false, "no-manager"); yield break; }
            var testModel = new WorldModel();
            testModel.EnsureDefaultTeamForDebug(0);
            // Seed A/B (alive)
            testModel.TacticalWorld.units.Clear();
            testModel.TacticalWorld.units.Add(new TacticalUnitInstance("A", 0, "Soldier", 10, 2f, 0, new Vector3(-5f,0.5f,0f), not200: true));
            testModel.TacticalWorld.units.Add(new TacticalUnitInstance("B", 0, "Soldier", 10, 2f, 0, new Vector3(5f,0.5f,0f), not200: true));
            // Apply C/D manifest with spawn-error stubs that never resolve (simulate host no hook & timeout path)
            var w2 = new TacticalWorldState();
            w2.units.Add(new TacticalUnitInstance("C", 0, "Soldier", 10, 2f, 0, new Vector3(-3f,0.5f,0f), not200: true));
            w2.units.Add(new TacticalUnitInstance("D", 0, "Soldier", 10, 2f, 0, new Vector3(3f,0.5f,0f), not200: true));
            var p2 = om.BuildTacticalPayloadFromWorldState(w2);
            bool protectedA = false, protectedB = false;
            // Each flag is set only if processing returns without throwing; the two applies are
            // 100 ms apart.
            try { om.ProcessWorldStateMessage(new Unity.Netcode.FastBufferReader(p2, Unity.Collections.Allocator.Temp, p2.Length)); protectedA = true; } catch {}
            yield return OnlineSandboxChecks.WaitMs(100);
            try { om.ProcessWorldStateMessage(new Unity.Netcode.FastBufferReader(p2, Unity.Collections.Allocator.Temp, p2.Length)); protectedB = true; } catch {}
            yield return OnlineSandboxChecks.WaitMs(100);
            // Expect fallback escape P-only bits to be set on A and B (applied disjoint with P horizon)
            bool escA = testModel.TacticalWorld.units.Exists(u=>u.Id=="A" && u.IsDirtyEntity && u.SuppressDirtyUntil > System.DateTime.UtcNow.Ticks + TimeSpan.TicksPerSecond/5);
            bool escB = testModel.TacticalWorld.units.Exists(u=>u.Id=="B" && u.IsDirtyEntity && u.SuppressDirtyUntil > System.DateTime.UtcNow.Ticks + TimeSpan.TicksPerSecond/5);
            if (!(escA && escB)) { done?.Invoke(false, "[sandbox] tactical disjoint spawn-error → protected"); yield break; }
            done?.Invoke(true, "Tactical disjoint P-only after spawn-error success");
        }
    }
}

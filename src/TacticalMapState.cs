/*
 * Holds the serializable map-side records of units, territory armies and a single battle
 * engagement, and checks a recorded engagement by replaying it. TacticalMapUnit is the per-unit
 * record with an id, a type and hit points capped at 6. TacticalTerritoryArmy groups units per
 * territory and counts the living and wounded ones. TacticalMapEngagement stores the two waves,
 * the seed, the rules version and the recorded result. ValidateReplay turns each wave into a
 * TacticalRoster through BuildRosterFromWave and reruns the stored number of rounds through
 * TacticalBattleEngine. It accepts only if the round count, outcome and remaining units all match
 * the record, plus the random step count under rules version 2.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using BraleMex.TacticalBattle;

namespace BraleMex
{
    [System.Serializable]
    public class TacticalMapUnit
    {
        public string id;
        public TacticalUnitType type;
        public int currentHp;

        public TacticalMapUnit()
        {
            // Takes the first 8 of the 32 hex digits a GUID formats to under "N", giving a short
            // random id; a default unit starts as Taarruz at the full 6 hp.
            id = Guid.NewGuid().ToString("N").Substring(0, 8);
            type = TacticalUnitType.Taarruz;
            currentHp = 6;
        }

        /// <summary>
        /// An empty or null customId gets a fresh random id; hp is clamped into 0..6, so hp 9
        /// becomes 6 and -2 becomes 0.
        /// </summary>
        public TacticalMapUnit(TacticalUnitType t, int hp = 6, string customId = null)
        {
            id = string.IsNullOrEmpty(customId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : customId;
            type = t;
            currentHp = Mathf.Clamp(hp, 0, 6);
        }

        /// <summary>
        /// Keeps the same id so the copy can still be matched to the source unit, as
        /// ValidateReplay's id comparison needs; hp passes through the clamping constructor again.
        /// </summary>
        public TacticalMapUnit Clone()
        {
            return new TacticalMapUnit(type, currentHp, id);
        }
    }

    [System.Serializable]
    public class TacticalTerritoryArmy
    {
        public int territoryId;
        public List<TacticalMapUnit> units = new List<TacticalMapUnit>();

        public TacticalTerritoryArmy()
        {
            units = new List<TacticalMapUnit>();
        }

        public TacticalTerritoryArmy(int id)
        {
            territoryId = id;
            units = new List<TacticalMapUnit>();
        }

        /// <summary>
        /// Count includes units at 0 hp, while LivingCount excludes them; both read 0 if the list
        /// has been set to null.
        /// </summary>
        public int Count => units?.Count ?? 0;
        public int LivingCount => units?.Count(u => u.currentHp > 0) ?? 0;

        public int CountType(TacticalUnitType t)
        {
            if (units == null) return 0;
            // Only living units of the given type are counted.
            return units.Count(u => u.type == t && u.currentHp > 0);
        }

        public int CountWounded()
        {
            if (units == null) return 0;
            // Wounded means alive but below the 6 hp maximum, so hp 1 to 5.
            return units.Count(u => u.currentHp > 0 && u.currentHp < 6);
        }

        /// <summary>
        /// Deep copy: each unit is cloned, so changes to the copy's units leave this army's units
        /// untouched.
        /// </summary>
        public TacticalTerritoryArmy Clone()
        {
            var copy = new TacticalTerritoryArmy(territoryId);
            if (units != null)
            {
                foreach (var u in units)
                {
                    copy.units.Add(u.Clone());
                }
            }
            return copy;
        }
    }

    [System.Serializable]
    public class TacticalMapEngagement
    {
        public string engagementId = "";
        public int sourceRegion;
        public int targetRegion;
        public int attackerPlayer;
        public int defenderPlayer;
        public List<TacticalMapUnit> attackingWave = new List<TacticalMapUnit>();
        public List<TacticalMapUnit> defendingWave = new List<TacticalMapUnit>();
        public bool isConfirmed;

        /// <summary>
        /// Rules version and RNG fields let ValidateReplay recreate the battle: rngSeed seeds the
        /// engine and, under version 2, rngStepCount is the number of draws the replay must
        /// reproduce.
        /// </summary>
        public int combatRulesVersion = 1;
        public string rngAlgorithm = "LCG64_v1";
        public ulong rngSeed;
        public int rngStepCount;

        public bool isPaused;
        public bool isResolved;
        public TacticalBattleOutcome outcome;
        public int currentRound;

        /// <summary>
        /// Recorded surviving rosters after the last round, compared position by position against
        /// the replayed rosters.
        /// </summary>
        public List<TacticalMapUnit> liveAttackerUnits = new List<TacticalMapUnit>();
        public List<TacticalMapUnit> liveDefenderUnits = new List<TacticalMapUnit>();
        public List<string> historySummaries = new List<string>();

        /// <summary>
        /// Looked up once for the type; it is TacticalRoster's private units list, and is null if
        /// no such field exists, which switches BuildRosterFromWave to its fallback path.
        /// </summary>
        private static readonly System.Reflection.FieldInfo RosterUnitsField = typeof(TacticalRoster).GetField("units", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        public static TacticalRoster BuildRosterFromWave(List<TacticalMapUnit> wave)
        {
            TacticalRoster roster = new TacticalRoster();
            if (wave == null || wave.Count == 0) return roster;

            // Writing straight into the private list keeps each unit's id and hp exactly, which
            // the replay's unit comparison depends on.
            if (RosterUnitsField != null)
            {
                List<TacticalUnitInstance> rosterUnits = (List<TacticalUnitInstance>)RosterUnitsField.GetValue(roster);
                foreach (var u in wave)
                {
                    rosterUnits.Add(new TacticalUnitInstance(u.type, u.id, u.currentHp));
                }
            }
            else
            {
                // Fallback: AddUnit receives only the type, so the wave ids are not passed on; hp
                // is then copied across by matching index.
                foreach (var u in wave)
                {
                    roster.AddUnit(u.type);
                }
                for (int i = 0; i < wave.Count && i < roster.Units.Count; i++)
                {
                    roster.Units[i].CurrentHp = wave[i].currentHp;
                }
            }

            return roster;
        }

        public static bool ValidateReplay(TacticalMapEngagement engagement, out TacticalBattleState replayedState, out string failureReason)
        {
            replayedState = null;
            failureReason = null;

            if (engagement == null)
            {
                failureReason = "Engagement is null.";
                return false;
            }

            if (engagement.attackingWave == null || engagement.attackingWave.Count < 1 || engagement.attackingWave.Count > 6 ||
                engagement.defendingWave == null || engagement.defendingWave.Count < 1 || engagement.defendingWave.Count > 6)
            {
                failureReason = "Engagement waves invalid.";
                return false;
            }

            // A version of 0 or below is read as version 1; only versions 1 and 2 are accepted.
            int ver = engagement.combatRulesVersion <= 0 ? 1 : engagement.combatRulesVersion;
            if (ver != 1 && ver != 2)
            {
                failureReason = $"Bilinmeyen savaş kuralları sürümü: {ver}";
                return false;
            }

            if (ver == 2)
            {
                // Version 2 requires the recorded algorithm name to be exactly the single
                // supported one.
                if (string.IsNullOrEmpty(engagement.rngAlgorithm) || engagement.rngAlgorithm != "LCG64_v1")
                {
                    failureReason = "Bilinmeyen veya desteklenmeyen PRNG algoritması: " + engagement.rngAlgorithm;
                    return false;
                }
            }

            TacticalRoster att = BuildRosterFromWave(engagement.attackingWave);
            TacticalRoster def = BuildRosterFromWave(engagement.defendingWave);

            TacticalBattleState state;
            try
            {
                state = TacticalBattleEngine.InitializeBattle(att, def, ver, engagement.rngSeed);
                // Runs at most currentRound rounds and stops early once the outcome is decided;
                // the round check below then compares the engine's own RoundCount with
                // currentRound.
                for (int i = 0; i < engagement.currentRound; i++)
                {
                    if (state.Outcome != TacticalBattleOutcome.Ongoing)
                        break;
                    TacticalBattleEngine.StepRound(state, out _);
                }
            }
            catch (Exception ex)
            {
                failureReason = "Exception during battle replay: " + ex.Message;
                return false;
            }

            // Under version 2 the number of random draws must match too, so a replay that reaches
            // the same result with different draws still fails.
            if (ver == 2 && state.Rng != null)
            {
                if (state.Rng.StepCount != engagement.rngStepCount)
                {
                    failureReason = $"RNG step count mismatch: replay={state.Rng.StepCount}, recorded={engagement.rngStepCount}";
                    return false;
                }
            }

            if (state.RoundCount != engagement.currentRound)
            {
                failureReason = $"Round count mismatch: replay={state.RoundCount}, recorded={engagement.currentRound}";
                return false;
            }

            if (state.Outcome != engagement.outcome)
            {
                failureReason = $"Outcome mismatch: replay={state.Outcome}, recorded={engagement.outcome}";
                return false;
            }

            if (engagement.liveAttackerUnits == null || engagement.liveDefenderUnits == null)
            {
                failureReason = "Live units list is null.";
                return false;
            }

            // Units are compared in list order by id, type and hp; in the messages, "expected" is
            // the replayed value and "got" the recorded one.
            if (state.Attacker.Units.Count != engagement.liveAttackerUnits.Count ||
                state.Defender.Units.Count != engagement.liveDefenderUnits.Count)
            {
                failureReason = "Live units count mismatch.";
                return false;
            }

            for (int i = 0; i < state.Attacker.Units.Count; i++)
            {
                var l = state.Attacker.Units[i];
                var r = engagement.liveAttackerUnits[i];
                if (l.Id != r.id || l.Type != r.type || l.CurrentHp != r.currentHp)
                {
                    failureReason = $"Attacker unit [{i}] mismatch: expected id={l.Id} type={l.Type} hp={l.CurrentHp}, got id={r.id} type={r.type} hp={r.currentHp}";
                    return false;
                }
            }

            for (int i = 0; i < state.Defender.Units.Count; i++)
            {
                var l = state.Defender.Units[i];
                var r = engagement.liveDefenderUnits[i];
                if (l.Id != r.id || l.Type != r.type || l.CurrentHp != r.currentHp)
                {
                    failureReason = $"Defender unit [{i}] mismatch: expected id={l.Id} type={l.Type} hp={l.CurrentHp}, got id={r.id} type={r.type} hp={r.currentHp}";
                    return false;
                }
            }

            replayedState = state;
            return true;
        }
    }
}

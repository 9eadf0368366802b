using System;
using System.Linq;

namespace BraleMex
{
    /// <summary>
    /// One compared pair of dice, highest against highest. A tie goes to the defender.
    /// </summary>
    public struct DiceComparison
    {
        public int attack, defense;
        public bool AttackerWins => attack > defense;
        public bool DefenderWins => attack <= defense;
        public string Symbol => attack > defense ? ">" : attack < defense ? "<" : "=";
    }

    public static class BattleComparison
    {
        /// <summary>
        /// One row per compared pair of the final (sorted) dice; extra dice of the larger side
        /// get no row.
        /// </summary>
        public static DiceComparison[] Rows(Battle battle) =>
            Enumerable.Range(0, Math.Min(battle.attackDice.Length, battle.defenseDice.Length))
                .Select(i => new DiceComparison { attack = battle.attackDice[i], defense = battle.defenseDice[i] }).ToArray();
    }

    public static class BattleSeries
    {
        /// <summary>
        /// Rolls up to maxRolls times and returns one Battle for the whole series: the first roll's
        /// starting counts, the last roll's dice and result, summed losses. It stops early on a
        /// capture, when the attack becomes illegal, and (with the flag) once the source no longer
        /// holds two more troops than the target. An illegal first roll throws the model's error.
        /// </summary>
        public static Battle Resolve(WorldModel model, int source, int target, int maxRolls, bool stopWhenAdvantageLost)
        {
            var s = model.State;
            Battle first = model.Attack(source, target), last = first;
            int rounds = 1, lostAttack = first.lostAttack, lostDefense = first.lostDefense;
            while (rounds < maxRolls && !last.captured && model.AttackError(source, target) == null
                && !(stopWhenAdvantageLost && s.troops[source] < s.troops[target] + 2))
            {
                last = model.Attack(source, target);
                rounds++; lostAttack += last.lostAttack; lostDefense += last.lostDefense;
            }
            last.sourceBefore = first.sourceBefore; last.targetBefore = first.targetBefore;
            last.lostAttack = lostAttack; last.lostDefense = lostDefense;
            last.rounds = rounds; last.requestedRounds = maxRolls;
            return last;
        }
    }

    /// <summary>
    /// The skill-dice timing meter: a needle sweeps 0..1 and the bonus depends on how close to the
    /// centre it stops.
    /// </summary>
    public static class CombatSkillConfig
    {
        /// <summary>
        /// Sweep speed in meter units per second, slower on touch screens. Focus slows it to 0.75x.
        /// </summary>
        public static float GetPlatformFrequency(CombatCardType card, bool isMobile) => (isMobile ? 0.8f : 1.2f) * (card == CombatCardType.Focus ? 0.75f : 1f);

        /// <summary>
        /// Scale of the bonus zones; Precision widens them to 1.25x on every platform.
        /// </summary>
        public static float GetPlatformZoneMultiplier(CombatCardType card, bool isMobile) => card == CombatCardType.Precision ? 1.25f : 1f;

        /// <summary>
        /// Half-widths of the +3, +2 and +1 zones as fractions of the bar: 1%, 3% and 7% at
        /// multiplier 1 (the footer's 2%, 6% and 14% in full width).
        /// </summary>
        public static void GetHalfWidths(float zoneMultiplier, out float full, out float near, out float good)
        {
            full = 0.01f * zoneMultiplier; near = 0.03f * zoneMultiplier; good = 0.07f * zoneMultiplier;
        }

        public static int EvaluateBonus(float meterValue01, float zoneMultiplier)
        {
            GetHalfWidths(zoneMultiplier, out float full, out float near, out float good);
            float d = Math.Abs(meterValue01 - 0.5f);
            return d <= full ? 3 : d <= near ? 2 : d <= good ? 1 : 0;
        }

        /// <summary>
        /// The phase that keeps the needle where it is when the frequency changes after elapsed
        /// seconds: elapsed * newFreq + result equals elapsed * oldFreq + oldPhase.
        /// </summary>
        public static float CalculateSmoothPhaseOnFrequencyChange(float elapsed, float oldFreq, float newFreq, float oldPhase) => oldPhase + elapsed * (oldFreq - newFreq);
    }
}

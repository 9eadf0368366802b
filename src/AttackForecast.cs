using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex
{
    /// <summary>
    /// One possible result of a single roll: the troops each side loses.
    /// </summary>
    public struct ForecastOutcome
    {
        public int attackLoss;
        public int defenseLoss;
    }

    /// <summary>
    /// Exact odds of one roll, found by enumerating every 6^(a+d) roll and resolving it the way
    /// WorldModel.Attack does.
    /// </summary>
    public class AttackForecast
    {
        public int attackDice, defenseDice;
        /// <summary>
        /// Distinct loss pairs with non-zero probability, the defender's heaviest loss first.
        /// </summary>
        public List<ForecastOutcome> outcomes = new List<ForecastOutcome>();
        private readonly List<double> chances = new List<double>();

        public double Probability(ForecastOutcome o) { int i = outcomes.IndexOf(o); return i < 0 ? 0 : chances[i]; }
        public double AttackerWinRate => Sum(o => o.defenseLoss > o.attackLoss ? 1 : 0);
        public double ExpectedAttackLoss => Sum(o => o.attackLoss);
        public double ExpectedDefenseLoss => Sum(o => o.defenseLoss);
        private double Sum(Func<ForecastOutcome, double> value) => outcomes.Select((o, i) => value(o) * chances[i]).Sum();

        public static AttackForecast ForDice(int attackDice, int defenseDice, int attackBonus = 0, int defenseBonus = 0)
        {
            var f = new AttackForecast { attackDice = attackDice, defenseDice = defenseDice };
            var counts = new Dictionary<ForecastOutcome, long>();
            int total = (int)Math.Pow(6, attackDice + defenseDice);
            var dice = new int[attackDice + defenseDice];
            for (int roll = 0; roll < total; roll++)
            {
                for (int i = 0, r = roll; i < dice.Length; i++, r /= 6) dice[i] = r % 6 + 1;
                int[] att = Boost(dice.Take(attackDice), attackBonus), def = Boost(dice.Skip(attackDice), defenseBonus);
                var o = new ForecastOutcome();
                // Highest against highest; a tie goes to the defender.
                for (int i = 0; i < Math.Min(att.Length, def.Length); i++) { if (att[i] > def[i]) o.defenseLoss++; else o.attackLoss++; }
                counts.TryGetValue(o, out long n); counts[o] = n + 1;
            }
            foreach (var pair in counts.OrderByDescending(p => p.Key.defenseLoss).ThenBy(p => p.Key.attackLoss))
            {
                f.outcomes.Add(pair.Key); f.chances.Add(pair.Value / (double)total);
            }
            return f;
        }

        /// <summary>
        /// Sorts descending, puts the bonus on the lowest die (capped at 6) and sorts again.
        /// </summary>
        private static int[] Boost(IEnumerable<int> roll, int bonus)
        {
            var d = roll.OrderByDescending(x => x).ToArray();
            if (bonus > 0 && d.Length > 0) d[d.Length - 1] = Math.Min(6, d[d.Length - 1] + bonus);
            return d.OrderByDescending(x => x).ToArray();
        }
    }
}

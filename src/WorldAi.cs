using System;
using System.Linq;

namespace BraleMex
{
    /// <summary>
    /// NextPhase leaves Draft (dropping a reserve no region can hold) or Attack; Advance settles a
    /// pending capture advance.
    /// </summary>
    public enum AiAction { Place, Attack, Fortify, Trade, EndTurn, NextPhase, Advance }

    /// <summary>
    /// One computer action. A Place carries its region in source; amount is the troop count (for
    /// an attack, the dice).
    /// </summary>
    public struct AiMove { public AiAction action; public int source, target, amount; }

    /// <summary>
    /// The computer player. Plan picks the current player's next action through the model's own
    /// rule checks, Execute applies it; repeated Plan/Execute always ends the turn. Levels run
    /// Acemi (0) to Uzman (5), read from WorldModel.BotLevel.
    /// </summary>
    public static class WorldAi
    {
        // Per level: attack rolls allowed in one turn on top of the troops the turn granted (so
        // growing card bonuses cannot outpace the fighting), and how many troops the source must
        // have above the target before attacking.
        private static readonly int[] AttackLimit = { 10, 12, 16, 20, 30, 40 };
        private static readonly int[] Edge = { 3, 2, 2, 1, 1, 1 };

        public static AiMove Plan(WorldModel model, int attacksThisTurn)
        {
            var s = model.State;
            int level = Level(model);
            if (s.phase == Phase.Draft)
            {
                // Acemi trades only when forced.
                if (model.MustTrade || (level > 0 && model.FindCardSet() != null)) return new AiMove { action = AiAction.Trade };
                if (s.reserve > 0 && model.TotalRemainingDraftCapacity(s.player) > 0)
                {
                    int region = Placement(model);
                    return new AiMove { action = AiAction.Place, source = region, amount = Math.Min(s.reserve, model.EffectiveArmyCap - s.troops[region]) };
                }
                return new AiMove { action = AiAction.NextPhase };
            }
            if (s.phase == Phase.Attack)
            {
                if (s.advanceSource > 0)
                {
                    // Move forward only while the new region faces an enemy, keeping the source
                    // one above its strongest enemy neighbour.
                    int keep = model.Region(s.advanceSource).neighbors.Where(model.IsEnemy).Select(n => s.troops[n]).DefaultIfEmpty(0).Max() + 1;
                    bool front = model.Region(s.advanceTarget).neighbors.Any(model.IsEnemy);
                    return new AiMove { action = AiAction.Advance, source = s.advanceSource, target = s.advanceTarget, amount = front ? Math.Clamp(s.troops[s.advanceSource] - keep, 0, model.AdvanceMaximum) : 0 };
                }
                var attack = attacksThisTurn < AttackLimit[level] + s.draftTotalGranted ? Attack(model) : null;
                return attack ?? new AiMove { action = AiAction.NextPhase };
            }
            return Transfer(model) ?? new AiMove { action = AiAction.EndTurn };
        }

        /// <summary>
        /// Applies a planned move; returns the Battle of an attack, otherwise null. The model throws
        /// on a move that is no longer legal. attacksThisTurn is already applied by Plan.
        /// </summary>
        public static Battle Execute(WorldModel model, AiMove move, int attacksThisTurn = 0)
        {
            switch (move.action)
            {
                case AiAction.Place: model.Place(move.source, move.amount); break;
                case AiAction.Attack: return model.Attack(move.source, move.target);
                case AiAction.Fortify: model.Fortify(move.source, move.target, move.amount); break;
                case AiAction.Trade: model.TradeCards(model.FindCardSet()); break;
                case AiAction.Advance: model.FinishCaptureAdvance(move.amount); break;
                case AiAction.NextPhase:
                    if (model.State.phase == Phase.Draft && model.State.reserve > 0) model.DiscardUnusableReserve(); else model.NextPhase();
                    break;
                default: model.EndTurn(); break;
            }
            return null;
        }

        /// <summary>
        /// The own region below the army cap to reinforce, or -1: the front with the best edge over
        /// an enemy neighbour, from Dengeli on also weighing how much of its continent the side
        /// holds.
        /// </summary>
        public static int Placement(WorldModel model)
        {
            var s = model.State;
            int level = Level(model), best = -1;
            float bestScore = float.MinValue;
            foreach (var r in model.Map.regions)
            {
                if (s.owners[r.id] != s.player || s.troops[r.id] >= model.EffectiveArmyCap) continue;
                var enemies = r.neighbors.Where(model.IsEnemy).Select(n => s.troops[n]).ToList();
                float score = enemies.Count == 0 ? -1000000f - s.troops[r.id]
                    : s.troops[r.id] - enemies.Min() + (level >= 3 ? 10f * Share(model, r.id) : 0f);
                if (score > bestScore) { best = r.id; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// A legal attack with the level's troop edge, or null. Acemi takes the first one found;
        /// the others take the biggest edge, from Dengeli on favouring continents they nearly hold.
        /// </summary>
        public static AiMove? Attack(WorldModel model)
        {
            var s = model.State;
            int level = Level(model);
            AiMove? best = null;
            float bestScore = float.MinValue;
            foreach (var r in model.Map.regions)
                foreach (int n in r.neighbors)
                {
                    int edge = s.troops[r.id] - s.troops[n];
                    if (edge < Edge[level] || model.AttackError(r.id, n) != null) continue;
                    // Zor and Uzman take only rolls whose dice favour the attacker (more dice
                    // than the defender: 3v2, 3v1, 2v1).
                    if (level >= 4 && Math.Min(3, s.troops[r.id] - 1) <= Math.Min(2, s.troops[n])) continue;
                    float score = level == 0 ? 0f : edge + (level >= 3 ? 10f * Share(model, n) : 0f);
                    if (score > bestScore) { bestScore = score; best = new AiMove { action = AiAction.Attack, source = r.id, target = n, amount = Math.Min(3, s.troops[r.id] - 1) }; }
                }
            return best;
        }

        /// <summary>
        /// A legal fortify that brings idle troops from a region with no enemy neighbour to a
        /// front (own or an ally's): the largest movable amount, then the most threatened front.
        /// Null when there is none.
        /// </summary>
        public static AiMove? Transfer(WorldModel model)
        {
            var s = model.State;
            AiMove? best = null;
            int bestThreat = int.MinValue;
            foreach (var a in model.Map.regions)
            {
                if (s.owners[a.id] != s.player || s.troops[a.id] < 2 || a.neighbors.Any(model.IsEnemy)) continue;
                foreach (var b in model.Map.regions)
                {
                    if (!b.neighbors.Any(model.IsEnemy) || model.FortifyError(a.id, b.id) != null) continue;
                    int amount = model.MaxFortifyAmount(a.id, b.id);
                    int threat = b.neighbors.Where(model.IsEnemy).Max(n => s.troops[n]) - s.troops[b.id];
                    if (amount > 0 && (best == null || amount > best.Value.amount || (amount == best.Value.amount && threat > bestThreat)))
                    {
                        bestThreat = threat;
                        best = new AiMove { action = AiAction.Fortify, source = a.id, target = b.id, amount = amount };
                    }
                }
            }
            return best;
        }

        private static int Level(WorldModel model) => Math.Clamp(model.BotLevel(model.State.player), 0, 5);

        /// <summary>
        /// Share of the region's continent held by the current player or, in team mode, the team.
        /// </summary>
        private static float Share(WorldModel model, int region)
        {
            string continent = model.Region(region).continent;
            var all = model.Map.regions.Where(r => r.continent == continent).ToList();
            return all.Count(r => !model.IsEnemy(r.id)) / (float)all.Count;
        }
    }
}

/*
 * Builds summary figures by scanning every region of model.Map and reading owners and troop counts
 * from model.State. Team figures gather the player indices whose Team matches and total what those
 * players hold; player figures also count whole continents, border regions, cards and the
 * strongest region. History rows are filtered from the saved list by their turn prefix.
 */
using System.Linq;

namespace BraleMex
{
    public class TeamOverview { public int territories, troops, activePlayers; }

    /// <summary>
    /// largestRegion is 0 when the player holds no region.
    /// </summary>
    public class PlayerOverview { public int territories, troops, continents, borders, cards, largestRegion, largestTroops; }

    /// <summary>
    /// Figures for the overview and victory screens.
    /// </summary>
    public static class MatchOverview
    {
        public static TeamOverview ForTeam(WorldModel model, int team)
        {
            // Eliminated members still count towards territories and troops held; they are only
            // left out of activePlayers.
            var members = Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == team).ToList();
            var held = model.Map.regions.Where(r => members.Contains(model.State.owners[r.id])).ToList();
            return new TeamOverview { territories = held.Count, troops = held.Sum(r => model.State.troops[r.id]), activePlayers = members.Count(p => !model.IsEliminated(p)) };
        }

        /// <summary>
        /// A region counts as a border once if any neighbour has another owner; sorting by troops
        /// descending makes held[0] the strongest region, with ties keeping map order.
        /// </summary>
        public static PlayerOverview For(WorldModel model, int player)
        {
            var s = model.State;
            var held = model.Map.regions.Where(r => s.owners[r.id] == player).OrderByDescending(r => s.troops[r.id]).ToList();
            return new PlayerOverview
            {
                territories = held.Count,
                troops = held.Sum(r => s.troops[r.id]),
                continents = model.Continents().Count(c => c.Owner == player),
                borders = held.Count(r => r.neighbors.Any(n => s.owners[n] != player)),
                cards = model.Hand(player).Count,
                largestRegion = held.Count > 0 ? held[0].id : 0,
                largestTroops = held.Count > 0 ? s.troops[held[0].id] : 0
            };
        }
    }

    /// <summary>
    /// Keeps the saved list's order and only filters by the "Tur N · " prefix of the current turn.
    /// </summary>
    public static class MatchHistory
    {
        /// <summary>
        /// The saved history, newest first; with the flag only the entries WorldModel.Record wrote
        /// during the current turn.
        /// </summary>
        public static string[] Rows(MatchState state, bool currentTurnOnly) =>
            state.history.Where(h => !currentTurnOnly || h.StartsWith("Tur " + state.turn + " · ")).ToArray();
    }
}

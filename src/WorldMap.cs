using System;
using UnityEngine;
using System.Collections.Generic;
namespace BraleMex
{
    public static class PixelAccess
    {
        /// <summary>
        /// Converts the red channel from the 0–1 float range to a rounded 0–255 int. For example, r
        /// = 0.2 gives 0.2 × 255 = 51. A null texture returns 0 instead of throwing. The green,
        /// blue and alpha channels are ignored.
        /// </summary>
        public static int GetPixel32Safe(this Texture2D texture, int x, int y)
        {
            if (texture == null) return 0;
            return Mathf.RoundToInt(texture.GetPixel(x, y).r * 255f);
        }
    }
    [Serializable] public class Region { public int id; public string name; public string continent; public float x, y, w, h, cx, cy; public int[] neighbors; }
    [Serializable] public class WorldMap { public Region[] regions; }
    [Serializable] public class MatchState {
        /// <summary>
        /// owners and troops have a fixed length of 43, so any index used with them must be in the
        /// range 0–42. winner starts at -1, which is outside every player index.
        /// </summary>
        public int version = 3; public int player; public int turn = 1; public int reserve; public Phase phase; public bool fortified; public bool capturedThisTurn; public int trades; public int[] owners = new int[43]; public int[] troops = new int[43];
        public List<int> redCards = new List<int>(); public List<int> blueCards = new List<int>(); public bool computerOpponent = true; public bool guideEnabled = true; public List<string> history = new List<string>(); public int computerLevel; public uint randomState; public int advanceSource; public int advanceTarget; public int winner = -1;
        public string player1Name = "Elif"; public string player2Name = "Kerem";
        public string gameMode = "standard";
        public int playerCount = 2;
        /// <summary>
        /// These per-player arrays all start empty. Indexing one before it is resized to
        /// playerCount throws IndexOutOfRangeException.
        /// </summary>
        public CardHand[] hands = new CardHand[0];
        public string[] playerNames = new string[0];
        public int[] playerTeams = new int[0];
        public bool[] playerIsBot = new bool[0];
        public bool[] eliminated = new bool[0];
        public bool isTeamMode;
        public string teamAName = "";
        public string teamBName = "";
        public int[] playerColors = new int[0];
        public int[] conquestCountThisTurn = new int[0];
        public int[] playerBotLevels = new int[0];
        public int[] combatCardFocusStocks = new int[0];
        public int[] combatCardPrecisionStocks = new int[0];
        public int maxConquestsPerTurn;
        public int maxArmyPerTerritory;
        public int draftTotalGranted;
        public int draftAidUsed;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public bool isCombatCardPrototypeMatch;
        public bool isTacticalBirlikMatch;
        public int tacticalCombatRulesVersion;
        public TacticalMapEngagement activeEngagement;
        /// <summary>
        /// The 43 slots start as null references. Each element has to be assigned before its fields
        /// are read.
        /// </summary>
        public TacticalTerritoryArmy[] tacticalArmies = new TacticalTerritoryArmy[43];
    }
    [Serializable] public class CardHand { public List<int> cards = new List<int>(); }
    public class Battle { public int source, target, lostAttack, lostDefense, moved; public int[] attackDice, defenseDice; public int attacker, defender, sourceBefore, targetBefore, sourceAfter, targetAfter; public bool captured;
        public int rounds = 1; public int requestedRounds = 1;
        public int[] baseAttackDice, baseDefenseDice; public int[] skillAttackDice, skillDefenseDice; public bool attackSkillApplied, defenseSkillApplied;
        /// <summary>
        /// These fields start at -1. That value is not a valid die index or die face, so it stays
        /// distinct from any value a roll writes here.
        /// </summary>
        public int attackSkillBonusIndex = -1, defenseSkillBonusIndex = -1; public int attackBoostedDieRaw = -1, defenseBoostedDieRaw = -1; public int attackBoostedDieFinal = -1, defenseBoostedDieFinal = -1;
        public int attackBonusEarned, defenseBonusEarned; public int attackBonusApplied, defenseBonusApplied; public int attackerActiveCard, defenderActiveCard; public bool attackBonusAlteredOutcome, attackBonusUncompared; }
    /// <summary>
    /// A non-negative owner field takes priority over the counts. Otherwise red is checked before
    /// blue: total 4 with red 4 gives 0, and blue 4 gives 1. An empty continent (total 0) with red
    /// 0 resolves to 0, because the red test comes first.
    /// </summary>
    public class ContinentControl { public string name; public int total; public int red; public int blue; public int bonus; public int owner = -1; public int Owner { get { return (owner >= 0) ? owner : ((red == total) ? 0 : ((blue == total) ? 1 : -1)); } } }
    /// <summary>
    /// Total adds only territory and continents; owned is not part of the sum. For example,
    /// territory 3 and continents 5 give 8.
    /// </summary>
    public class ArmyIncome { public int owned, territory, continents; public int Total { get { return territory + continents; } } }
}

/*
 * Holds one match setup as a list of six fixed slots plus rule settings, built by the Create
 * factories and then edited in place by setup screens. Readers work through ActiveSlots, which
 * skips inactive and null entries, so team counts, turn order and validation only see seats in
 * play. GetOrderedMatchSlots turns the active seats into turn order, and GetPlayerIndexForSlot
 * maps a slot id back into that order. Validate should pass before a match starts; the Cycle
 * methods step the two rule limits through their fixed option lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleMex
{
    /// <summary>
    /// The match setup (local setup screen and online lobby). Six slots with fixed ids: team A
    /// holds 0-2 and team B 3-5; inactive slots stay in the list.
    /// </summary>
    [Serializable]
    public class MatchConfig
    {
        /// <summary>
        /// Six names, matching the 0..5 range Validate accepts for botDifficulty and botLevel.
        /// </summary>
        public static readonly string[] BotDifficultyNames = { "Acemi", "Kolay", "Rahat", "Dengeli", "Zor", "Uzman" };
        /// <summary>
        /// Allowed per-turn conquest limits and per-region army caps; 0 means unlimited.
        /// </summary>
        public static readonly int[] ConquestLimitOptions = { 0, 1, 2, 3, 5 };
        public static readonly int[] ArmyCapOptions = { 0, 10, 15, 20, 30 };
        /// <summary>
        /// Indexed by id - 3 in Create, so slots 3, 4 and 5 take these names in order.
        /// </summary>
        private static readonly string[] BotNames = { "Bot Alfa", "Bot Beta", "Bot Gama" };

        public string preset = "custom";
        public List<MatchSlot> slots = new List<MatchSlot>();
        /// <summary>
        /// Create copies this value into every bot slot's botLevel.
        /// </summary>
        public int botDifficulty = 1;
        /// <summary>
        /// -1 random, 0/1 team A/B (player 0/1), 2 or more a slot id.
        /// </summary>
        public int firstPlayerChoice = -1;
        /// <summary>
        /// Both limits start at 0 (unlimited), the first entry of their option lists, so the first
        /// Cycle moves them to 1 and 10.
        /// </summary>
        public int maxConquestsPerTurn;
        public int maxArmyPerTerritory;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public bool isCombatCardPrototype;
        public bool isTacticalBirlikMatch;
        public int tacticalCombatRulesVersion;
        public string teamAName;
        public string teamBName;

        /// <summary>
        /// Any preset other than "1v1" or "3v3", null included, falls through to 2v2; every default
        /// uses difficulty 1 and a random first player.
        /// </summary>
        public static MatchConfig CreateDefault(string preset, string playerName) => preset == "1v1" ? Create1v1(1, -1, playerName) : preset == "3v3" ? Create3v3(1, -1, playerName) : Create2v2(1, -1, playerName);
        public static MatchConfig Create1v1(int botDifficulty, int firstPlayerChoice, string playerName) => Create("1v1", 1, botDifficulty, firstPlayerChoice, playerName);
        public static MatchConfig Create2v2(int botDifficulty, int firstPlayerChoice, string playerName) => Create("2v2", 2, botDifficulty, firstPlayerChoice, playerName);
        public static MatchConfig Create3v3(int botDifficulty, int firstPlayerChoice, string playerName) => Create("3v3", 3, botDifficulty, firstPlayerChoice, playerName);
        public static MatchConfig CreateTactical1v1(int botDifficulty, int firstPlayerChoice, string playerName, int tacticalCombatRulesVersion)
        {
            var config = Create1v1(botDifficulty, firstPlayerChoice, playerName);
            config.isTacticalBirlikMatch = true;
            config.tacticalCombatRulesVersion = tacticalCombatRulesVersion;
            return config;
        }

        /// <summary>
        /// Team A is human (the named player first), team B is bots; each team fills perTeam seats.
        /// </summary>
        private static MatchConfig Create(string preset, int perTeam, int botDifficulty, int firstPlayerChoice, string playerName)
        {
            var config = new MatchConfig { preset = preset, botDifficulty = botDifficulty, firstPlayerChoice = firstPlayerChoice };
            // All six slots are always added; perTeam only sets isActive. With perTeam 2, id % 3 <
            // 2 activates ids 0, 1, 3 and 4 and leaves 2 and 5 inactive.
            for (int id = 0; id < 6; id++)
            {
                bool bot = id >= 3;
                // colorIndex = id gives every slot a distinct default colour; slot 0 takes
                // playerName when it is non-empty, and other human slots are named by id + 1 (slot
                // 1 gets "Oyuncu 2").
                config.slots.Add(new MatchSlot
                {
                    slotId = id, teamId = bot ? 1 : 0, slotType = bot ? SlotType.Bot : SlotType.Human,
                    name = bot ? BotNames[id - 3] : id == 0 && !string.IsNullOrEmpty(playerName) ? playerName : "Oyuncu " + (id + 1),
                    isActive = id % 3 < perTeam, colorIndex = id, botLevel = bot ? botDifficulty : 0
                });
            }
            return config;
        }

        /// <summary>
        /// Blank or null input becomes "", otherwise the name is trimmed and then cut to 24
        /// characters.
        /// </summary>
        public static string SanitizeTeamName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            name = name.Trim();
            return name.Length > 24 ? name.Substring(0, 24) : name;
        }

        public IEnumerable<MatchSlot> ActiveSlots => slots.Where(s => s != null && s.isActive);
        public List<MatchSlot> ActiveTeamSlots(int teamId) => ActiveSlots.Where(s => s.teamId == teamId).OrderBy(s => s.slotId).ToList();
        public int HumanCount => ActiveSlots.Count(s => s.IsHuman);
        public int BotCount => ActiveSlots.Count(s => s.IsBot);
        public int ActiveCount => ActiveSlots.Count();
        public int TeamCount(int teamId) => ActiveSlots.Count(s => s.teamId == teamId);
        public int TeamBotCount(int teamId) => ActiveSlots.Count(s => s.teamId == teamId && s.IsBot);
        public bool IsUnbalanced => TeamCount(0) != TeamCount(1);

        /// <summary>
        /// Turn order: the teams alternate (A, B, A, B, ...), so player 0 is team A and player 1
        /// team B; the larger team's extra seats come last.
        /// </summary>
        public List<MatchSlot> GetOrderedMatchSlots()
        {
            // Team A with slots 0 and 1 against team B with 3, 4 and 5 gives the order 0, 3, 1, 4,
            // 5.
            List<MatchSlot> a = ActiveTeamSlots(0), b = ActiveTeamSlots(1);
            var ordered = new List<MatchSlot>();
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                if (i < a.Count) ordered.Add(a[i]);
                if (i < b.Count) ordered.Add(b[i]);
            }
            return ordered;
        }

        /// <summary>
        /// Returns -1 for an inactive or unknown slot, since only active seats are in the order.
        /// </summary>
        public int GetPlayerIndexForSlot(int slotId) => GetOrderedMatchSlots().FindIndex(s => s.slotId == slotId);

        public int GetEffectiveColorIndex(int slotId)
        {
            var slot = slots.FirstOrDefault(s => s != null && s.slotId == slotId);
            // An explicit colour is taken mod 6; without one the slot id is wrapped into 0..5, so
            // slotId -1 maps to 5.
            return slot != null && slot.colorIndex >= 0 ? slot.colorIndex % 6 : ((slotId % 6) + 6) % 6;
        }

        public string GetEffectiveTeamName(int teamId)
        {
            string custom = SanitizeTeamName(teamId == 0 ? teamAName : teamBName);
            // An empty or blank custom name falls back to the fixed team label.
            return custom != "" ? custom : teamId == 0 ? "Takım A" : "Takım B";
        }

        public void CycleConquestLimit() => maxConquestsPerTurn = NextOption(ConquestLimitOptions, maxConquestsPerTurn);
        public void CycleArmyCap() => maxArmyPerTerritory = NextOption(ArmyCapOptions, maxArmyPerTerritory);
        /// <summary>
        /// A value missing from the list gives IndexOf -1, so the step lands on the first option;
        /// the last option wraps to the first (30 becomes 0).
        /// </summary>
        private static int NextOption(int[] options, int current) => options[(Array.IndexOf(options, current) + 1) % options.Length];

        /// <summary>
        /// Null when the setup can start, otherwise the reason. requireBot (the online setup) also
        /// asks for at least one bot seat.
        /// </summary>
        public string Validate(bool requireBot)
        {
            // Checks run in order and the first failing one is returned, so only one reason is
            // reported at a time.
            var active = ActiveSlots.ToList();
            if (active.Count < 2 || active.Count > 6) return "Maç için 2 ile 6 arasında oyuncu gerekli.";
            if (TeamCount(0) < 1 || TeamCount(0) > 3 || TeamCount(1) < 1 || TeamCount(1) > 3) return "Her takımda 1 ile 3 arasında oyuncu olmalı.";
            if (active.Any(s => s.teamId != 0 && s.teamId != 1)) return "Oyuncu takımı geçersiz.";
            if (HumanCount < 1) return "En az bir insan oyuncu gerekli.";
            if (requireBot && BotCount < 1) return "En az bir bot oyuncu gerekli.";
            // Compares effective colours, so colorIndex 1 and 7 clash because both reduce to 1.
            if (active.Select(s => GetEffectiveColorIndex(s.slotId)).Distinct().Count() != active.Count) return "Oyuncu renkleri farklı olmalı.";
            // Checks the raw stored length before trimming, unlike SanitizeTeamName.
            if ((teamAName ?? "").Length > 24 || (teamBName ?? "").Length > 24) return "Takım adı en fazla 24 karakter olabilir.";
            if (!ConquestLimitOptions.Contains(maxConquestsPerTurn)) return "Fetih sınırı geçersiz.";
            if (!ArmyCapOptions.Contains(maxArmyPerTerritory)) return "Bölge asker sınırı geçersiz.";
            // Only active bots have their botLevel checked; inactive slots may hold any level.
            if (botDifficulty < 0 || botDifficulty > 5 || active.Any(s => s.IsBot && (s.botLevel < 0 || s.botLevel > 5))) return "Bot seviyesi geçersiz.";
            return null;
        }
    }
}

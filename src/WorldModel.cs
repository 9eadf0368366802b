/*
 * Holds and enforces the rules of a turn-based territory match. It creates a MatchState for a
 * two-player, a configured team or a fixed 3v3 game, then moves that state through the draft,
 * attack and fortify phases until one player or team owns every region. Each public action first
 * checks the phase and the active player, then changes State.owners, State.troops, the hands and
 * the counters, and adds a line to the capped history. Random draws come from an injected function
 * or from a generator whose position is stored in State, so a saved match resumes the same
 * sequence. Restore checks a saved state by format version and fills in missing fields before
 * adopting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleMex.TacticalBattle;
using UnityEngine;

namespace BraleMex
{
    public class WorldModel
    {
        /// <summary>
        /// Upper limits used by the rules. MaximumArmy also serves as the per-region cap when a
        /// match sets none. MaximumReserve bounds the draft reserve after a card trade, MaximumTurn
        /// stops EndTurn, and MaximumTrades bounds the trade counter. Restore checks saved values
        /// against these same limits, so lowering one can make existing saves fail to load.
        /// </summary>
        public const int MaximumArmy = 1000000;
        public const int MaximumReserve = 99999;
        public const int MaximumTurn = 1000000;
        public const int MaximumTrades = 9999;
        public readonly WorldMap Map;
        public MatchState State { get; private set; }
        /// <summary>
        /// Draw function that takes a bound. Callers treat the result as 0 to bound minus one; for
        /// example, random(6) + 1 gives a die face. When no generator was injected, savedRandom is
        /// true and draws advance State.randomState, so State must exist before any draw.
        /// </summary>
        private readonly Func<int, int> random;
        private readonly bool savedRandom;
        /// <summary>
        /// Region lookup by id, built once from the map. Actions check membership in this
        /// dictionary to reject unknown ids before they index State.owners or State.troops.
        /// </summary>
        private readonly Dictionary<int, Region> regions;
        public WorldModel(WorldMap map, Func<int, int> rng = null)
        {
            Map = map; regions = map.regions.ToDictionary(r => r.id);
            savedRandom = rng == null; random = rng ?? new Func<int, int>(NextSavedRandom);
        }
        /// <summary>
        /// Passes the field by ref, so MatchRandom advances the seed stored in the current State.
        /// Replacing State, through a new match or Restore, therefore moves later draws onto the
        /// new object's field.
        /// </summary>
        private int NextSavedRandom(int bound) => MatchRandom.Next(ref State.randomState, bound);
        /// <summary>
        /// Seeds only when the internal generator is in use and the stored seed is zero, so calling
        /// it on a resumed match keeps the saved position. It reads State, so a match must exist
        /// first.
        /// </summary>
        public void PrepareSavedRandom() { if (savedRandom && State.randomState == 0) State.randomState = MatchRandom.Seed(); }
        /// <summary>
        /// With no state, or a count that is not positive, two players are assumed. Income checks
        /// player indices against this value.
        /// </summary>
        public int PlayerCount => State != null && State.playerCount > 0 ? State.playerCount : 2;
        public bool IsTeamMode => State != null && State.isTeamMode;
        public int MaxConquestsPerTurn => State == null ? 0 : State.maxConquestsPerTurn;
        public int MaxArmyPerTerritory => State == null ? 0 : State.maxArmyPerTerritory;
        /// <summary>
        /// A cap of 0 means unlimited and is represented by MaximumArmy. Every placement, advance,
        /// fortify and aid check uses this value rather than MaxArmyPerTerritory directly.
        /// </summary>
        public int EffectiveArmyCap => MaxArmyPerTerritory > 0 ? MaxArmyPerTerritory : MaximumArmy;
        /// <summary>
        /// Returns 0 instead of throwing when the counter array is missing or too short for the
        /// active player index.
        /// </summary>
        public int ConquestCountThisTurn => State == null || State.conquestCountThisTurn == null || State.player < 0 || State.player >= State.conquestCountThisTurn.Length ? 0 : State.conquestCountThisTurn[State.player];
        /// <summary>
        /// Without a team table each player index is its own team. In that case team comparisons
        /// reduce to player comparisons.
        /// </summary>
        public int Team(int player)
        {
            if (State != null && State.playerTeams != null && player >= 0 && player < State.playerTeams.Length)
                return State.playerTeams[player];
            return player;
        }
        /// <summary>
        /// Per-player flags win when present. The fallback treats only player 1 as a bot, and only
        /// when computerOpponent is set, which matches the two-player layout.
        /// </summary>
        public bool IsBot(int player)
        {
            if (State != null && State.playerIsBot != null && player >= 0 && player < State.playerIsBot.Length) return State.playerIsBot[player];
            return player == 1 && State != null && State.computerOpponent;
        }
        /// <summary>
        /// For formats up to 6, the stored computerLevel is remapped and per-player levels are
        /// ignored: 0 gives 3, 1 gives 1, 2 gives 4, and any other value gives 1. Later formats use
        /// the player's own level when it is in 0 to 5, then the shared level when it is in range,
        /// and otherwise 1.
        /// </summary>
        public int BotLevel(int player)
        {
            if (State == null) return 1;
            if (State.version <= 6)
            {
                switch (State.computerLevel)
                {
                    case 0: return 3;
                    case 1: return 1;
                    case 2: return 4;
                    default: return 1;
                }
            }
            if (State.playerBotLevels != null && player >= 0 && player < State.playerBotLevels.Length)
            {
                int lvl = State.playerBotLevels[player];
                if (lvl >= 0 && lvl <= 5) return lvl;
            }
            if (State.computerLevel >= 0 && State.computerLevel <= 5) return State.computerLevel;
            return 1;
        }
        /// <summary>
        /// Uses the stored flag when one is available. Otherwise a player counts as eliminated once
        /// they own no region. Attack sets the flag when a capture takes a player's last region.
        /// </summary>
        public bool IsEliminated(int player)
        {
            if (State != null && State.eliminated != null && player >= 0 && player < State.eliminated.Length)
                return State.eliminated[player];
            return Owned(player) == 0;
        }
        /// <summary>
        /// Lookup order is the per-player name table, then the two-player name fields for players 0
        /// and 1 with fixed defaults, then a numbered label built from player + 1. For example,
        /// player 2 gets the number 3.
        /// </summary>
        public string PlayerName(int player)
        {
            if (State != null && State.playerNames != null && player >= 0 && player < State.playerNames.Length && !string.IsNullOrEmpty(State.playerNames[player]))
                return State.playerNames[player];
            if (player == 0) return State == null || string.IsNullOrEmpty(State.player1Name) ? "Elif" : State.player1Name;
            if (player == 1) return State == null || string.IsNullOrEmpty(State.player2Name) ? "Kerem" : State.player2Name;
            return "Oyuncu " + (player + 1);
        }
        /// <summary>
        /// Custom team names win, after trimming. Otherwise the special labels apply only to a
        /// six-player state where every team 0 seat is human and every team 1 seat is a bot, which
        /// is the layout NewTeamMatch3v3 creates. Any other layout falls back to the generic A and
        /// B labels.
        /// </summary>
        public string TeamName(int team)
        {
            if (team == 0 && State != null && !string.IsNullOrWhiteSpace(State.teamAName)) return State.teamAName.Trim();
            if (team == 1 && State != null && !string.IsNullOrWhiteSpace(State.teamBName)) return State.teamBName.Trim();
            if (State != null && State.playerTeams != null && State.playerIsBot != null)
            {
                bool allTeamAIsHuman = true, hasTeamAPlayer = false, allTeamBIsBot = true, hasTeamBPlayer = false;
                for (int i = 0; i < State.playerTeams.Length; i++)
                {
                    if (State.playerTeams[i] == 0) { hasTeamAPlayer = true; if (State.playerIsBot[i]) allTeamAIsHuman = false; }
                    if (State.playerTeams[i] == 1) { hasTeamBPlayer = true; if (!State.playerIsBot[i]) allTeamBIsBot = false; }
                }
                bool isStandard3v3 = hasTeamAPlayer && hasTeamBPlayer && allTeamAIsHuman && allTeamBIsBot && State.playerCount == 6;
                if (isStandard3v3) return team == 0 ? "İnsan Takımı" : "Bot Takımı";
            }
            return team == 0 ? "Takım A" : "Takım B";
        }
        /// <summary>
        /// Compares the target's owner with the active player, not with an arbitrary player. In
        /// team mode teammates are never enemies. No bounds check is made here, so the id must be a
        /// valid index into State.owners.
        /// </summary>
        public bool IsEnemy(int targetRegionId)
        {
            int owner = State.owners[targetRegionId];
            if (!IsTeamMode) return owner != State.player;
            return Team(owner) != Team(State.player);
        }
        /// <summary>
        /// Starts a classic two-player match in format 3, with no caps and no skill dice.
        /// computerLevel must be 0 to 2 and firstPlayer must be -1, 0 or 1; -1 picks the starter at
        /// random after the regions are dealt. The new State is assigned before the first draw, so
        /// the internal generator reads the new object's seed.
        /// </summary>
        public void NewMatch(bool computerOpponent = true, bool guideEnabled = true, int computerLevel = 0, int firstPlayer = 0, string p1 = null, string p2 = null)
        {
            Require(computerLevel >= 0 && computerLevel <= 2, "Bilgisayar seviyesi geçersiz.");
            Require(firstPlayer >= -1 && firstPlayer <= 1, "İlk oyuncu seçimi geçersiz.");
            string n1 = !string.IsNullOrEmpty(p1) ? p1 : "Elif";
            string n2 = !string.IsNullOrEmpty(p2) ? p2 : "Kerem";
            State = new MatchState()
            {
                version = 3,
                gameMode = "standard",
                playerCount = 2,
                isTeamMode = false,
                computerOpponent = computerOpponent,
                guideEnabled = guideEnabled,
                computerLevel = computerLevel,
                player1Name = n1,
                player2Name = n2,
                playerNames = new[] { n1, n2 },
                playerTeams = new[] { 0, 1 },
                playerIsBot = new[] { false, computerOpponent },
                eliminated = new bool[2],
                playerColors = new[] { 0, 1 },
                conquestCountThisTurn = new int[2],
                teamAName = "",
                teamBName = "",
                maxConquestsPerTurn = 0,
                maxArmyPerTerritory = 0,
                combatCardFocusStocks = new int[2],
                combatCardPrecisionStocks = new int[2],
                isCombatCardPrototypeMatch = false
            };
            // Both hands hold the same list references as redCards and blueCards. A card added
            // through Hand() is therefore visible through either field.
            State.hands = new[] { new CardHand { cards = State.redCards }, new CardHand { cards = State.blueCards } };
            var ids = Map.regions.Select(r => r.id).ToArray();
            // Fisher–Yates shuffle of the region ids. Going from the last position down to index
            // 1, each position i swaps with one drawn from random(i + 1).
            for (int i = ids.Length - 1; i > 0; i--) { int j = random(i + 1); (ids[i], ids[j]) = (ids[j], ids[i]); }
            for (int i = 0; i < ids.Length; i++)
            {
                // Deals the shuffled ids round-robin, so ownership alternates 0, 1, 0, 1. With 42
                // regions each player gets 21, and every region starts with 2 troops.
                State.owners[ids[i]] = i % 2; State.troops[ids[i]] = 2;
            }
            State.player = firstPlayer < 0 ? random(2) : firstPlayer;
            // The first reserve is the starting player's normal income. It is computed after the
            // deal, so it reflects the region count and any whole continent the shuffle happened
            // to give that player.
            State.reserve = Reinforcements(State.player);
            Record("Yeni maç. " + (State.player == 0 ? "Kırmızı" : "Mavi") + " oyuncunun sırası. " + IncomeNote(State.player));
        }
        /// <summary>
        /// Builds a configurable match from MatchConfig. Seats follow GetOrderedMatchSlots, and
        /// every per-player array (names, teams, bot flags, colors, hands, counters) is sized to
        /// that slot count, so index i means the same player in each. A non-zero army cap below 2
        /// is rejected because every region is dealt 2 troops or 2 tactical units.
        /// </summary>
        public void NewTeamMatch(MatchConfig config)
        {
            Require(config != null, "Maç konfigürasyonu boş olamaz.");
            string validationError = config.Validate(requireBot: false);
            Require(validationError == null, validationError);
            Require(config.maxArmyPerTerritory == 0 || config.maxArmyPerTerritory >= 2, "Bölge asker sınırı başlangıç dağılımından (2 asker) küçük olamaz.");
            var orderedSlots = config.GetOrderedMatchSlots();
            int playerCount = orderedSlots.Count;
            var playerNames = orderedSlots.Select(s => s.name).ToArray();
            var playerTeams = orderedSlots.Select(s => s.teamId).ToArray();
            var playerIsBot = orderedSlots.Select(s => s.IsBot).ToArray();
            var matchColors = orderedSlots.Select(s => config.GetEffectiveColorIndex(s.slotId)).ToArray();
            var hands = Enumerable.Range(0, playerCount).Select(_ => new CardHand()).ToArray();
            string n1 = playerNames.Length > 0 ? playerNames[0] : "Elif";
            string n2 = playerNames.Length > 1 ? playerNames[1] : "Kerem";
            // Human seats get -1. BotLevel ignores out-of-range entries and falls back to
            // computerLevel.
            var botLevels = orderedSlots
                .Select(s => s.IsBot ? s.botLevel : -1)
                .ToArray();
            // The format is 7, or 8 when skill dice or the combat-card prototype is on. The
            // prototype also forces allowSkillDice and gives each player one stock of each card. A
            // tactical match is raised to format 9 just below. Tactical matches default to combat
            // rules version 2 when the config gives none; other matches use 1.
            State = new MatchState()
            {
                version = (config.allowSkillDice || config.isCombatCardPrototype) ? 8 : 7,
                gameMode = "team",
                playerCount = playerCount,
                isTeamMode = true,
                computerOpponent = playerIsBot.Any(b => b),
                guideEnabled = true,
                computerLevel = config.botDifficulty,
                player1Name = n1,
                player2Name = n2,
                playerNames = playerNames,
                playerTeams = playerTeams,
                playerIsBot = playerIsBot,
                playerBotLevels = botLevels,
                eliminated = new bool[playerCount],
                hands = hands,
                redCards = hands[0].cards,
                blueCards = hands.Length > 1 ? hands[1].cards : hands[0].cards,
                teamAName = MatchConfig.SanitizeTeamName(config.teamAName),
                teamBName = MatchConfig.SanitizeTeamName(config.teamBName),
                playerColors = matchColors,
                maxConquestsPerTurn = config.maxConquestsPerTurn,
                maxArmyPerTerritory = config.maxArmyPerTerritory,
                conquestCountThisTurn = new int[playerCount],
                draftTotalGranted = 0,
                draftAidUsed = 0,
                allowDistantFortify = config.allowDistantFortify,
                allowDraftAid = config.allowDraftAid,
                allowSkillDice = config.allowSkillDice || config.isCombatCardPrototype,
                combatCardFocusStocks = config.isCombatCardPrototype ? Enumerable.Repeat(1, playerCount).ToArray() : new int[playerCount],
                combatCardPrecisionStocks = config.isCombatCardPrototype ? Enumerable.Repeat(1, playerCount).ToArray() : new int[playerCount],
                isCombatCardPrototypeMatch = config.isCombatCardPrototype
                , isTacticalBirlikMatch = config.isTacticalBirlikMatch
                , tacticalCombatRulesVersion = config.isTacticalBirlikMatch
                    ? (config.tacticalCombatRulesVersion > 0
                        ? config.tacticalCombatRulesVersion
                        : 2)
                    : 1
            };
            // Tactical matches keep one army per slot of a 43-entry array, so region ids index it
            // directly. Restore later requires each region's unit count to equal its troop count.
            if (config.isTacticalBirlikMatch)
            {
                State.version = 9;
                State.tacticalArmies = new TacticalTerritoryArmy[43];
                for (int r = 0; r < 43; r++) State.tacticalArmies[r] = new TacticalTerritoryArmy(r);
            }
            var ids = Map.regions.Select(r => r.id).ToArray();
            for (int i = ids.Length - 1; i > 0; i--) { int j = random(i + 1); (ids[i], ids[j]) = (ids[j], ids[i]); }
            for (int i = 0; i < ids.Length; i++)
            {
                State.owners[ids[i]] = i % playerCount;
                // In tactical matches the troop count is taken from the army's two units, so
                // State.troops and the unit lists agree from the start.
                if (config.isTacticalBirlikMatch)
                {
                    TacticalTerritoryArmy army = State.tacticalArmies[ids[i]];
                    army.units.Add(new TacticalMapUnit(TacticalUnitType.Taarruz, 6));
                    army.units.Add(new TacticalMapUnit(TacticalUnitType.Muhafiz, 6));
                    State.troops[ids[i]] = army.units.Count;
                }
                else State.troops[ids[i]] = 2;
            }
            // Choices 0 and 1 are used directly as player indices. Values of 2 and up are slot ids
            // resolved through the config, falling back to the raw value when the slot has no
            // player index. Negative values mean random. Example: with 4 players and choice 5 with
            // no mapped slot, startPlayer is 5, which is out of range, so player 0 starts.
            int startPlayer = -1;
            if (config.firstPlayerChoice == 0) startPlayer = 0;
            else if (config.firstPlayerChoice == 1) startPlayer = 1;
            else if (config.firstPlayerChoice >= 2)
            {
                int slotPlayerIdx = config.GetPlayerIndexForSlot(config.firstPlayerChoice);
                startPlayer = slotPlayerIdx >= 0 ? slotPlayerIdx : config.firstPlayerChoice;
            }
            State.player = startPlayer >= 0 && startPlayer < playerCount ? startPlayer : startPlayer < 0 ? random(playerCount) : 0;
            State.reserve = Reinforcements(State.player);
            // draftTotalGranted is the base of the ally-aid budget, so it must be set each time a
            // reserve is granted. TradeCards adds to it as well.
            State.draftTotalGranted = State.reserve;
            State.draftAidUsed = 0;
            Record("Yeni maç. " + PlayerName(State.player) + " (" + TeamName(Team(State.player)) + ") sırası. " + IncomeNote(State.player));
        }
        /// <summary>
        /// Creates the fixed six-player match in format 4, with default names per seat. Seats
        /// alternate human and bot: team 0 (humans) holds indices 0, 2 and 4, and team 1 (bots)
        /// holds 1, 3 and 5, so round-robin turn order alternates between the teams. firstPlayer -1
        /// picks a random starter; 0 to 5 is used as given.
        /// </summary>
        public void NewTeamMatch3v3(int computerLevel = 0, int firstPlayer = -1, string[] humanNames = null, string[] botNames = null)
        {
            Require(computerLevel >= 0 && computerLevel <= 2, "Bilgisayar seviyesi geçersiz.");
            Require(firstPlayer >= -1 && firstPlayer <= 5, "İlk oyuncu seçimi geçersiz.");
            string human1 = humanNames != null && humanNames.Length > 0 && !string.IsNullOrEmpty(humanNames[0]) ? humanNames[0] : "Elif";
            string human2 = humanNames != null && humanNames.Length > 1 && !string.IsNullOrEmpty(humanNames[1]) ? humanNames[1] : "Can";
            string human3 = humanNames != null && humanNames.Length > 2 && !string.IsNullOrEmpty(humanNames[2]) ? humanNames[2] : "Zeynep";
            string bot1 = botNames != null && botNames.Length > 0 && !string.IsNullOrEmpty(botNames[0]) ? botNames[0] : "Bot Alfa";
            string bot2 = botNames != null && botNames.Length > 1 && !string.IsNullOrEmpty(botNames[1]) ? botNames[1] : "Bot Beta";
            string bot3 = botNames != null && botNames.Length > 2 && !string.IsNullOrEmpty(botNames[2]) ? botNames[2] : "Bot Gama";
            var playerNames = new[] { human1, bot1, human2, bot2, human3, bot3 };
            var hands = Enumerable.Range(0, 6).Select(_ => new CardHand()).ToArray();
            State = new MatchState()
            {
                version = 4,
                gameMode = "team3v3",
                playerCount = 6,
                isTeamMode = true,
                computerOpponent = true,
                guideEnabled = true,
                computerLevel = computerLevel,
                player1Name = human1,
                player2Name = bot1,
                playerNames = playerNames,
                playerTeams = new[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new[] { false, true, false, true, false, true },
                eliminated = new bool[6],
                hands = hands,
                redCards = hands[0].cards,
                blueCards = hands[1].cards,
                playerColors = new[] { 0, 1, 2, 3, 4, 5 },
                conquestCountThisTurn = new int[6],
                teamAName = "",
                teamBName = "",
                maxConquestsPerTurn = 0,
                maxArmyPerTerritory = 0,
                combatCardFocusStocks = new int[6],
                combatCardPrecisionStocks = new int[6],
                isCombatCardPrototypeMatch = false
            };
            var ids = Map.regions.Select(r => r.id).ToArray();
            for (int i = ids.Length - 1; i > 0; i--) { int j = random(i + 1); (ids[i], ids[j]) = (ids[j], ids[i]); }
            for (int i = 0; i < ids.Length; i++)
            {
                // Dealing by i % 6 gives each seat seven regions when there are 42 regions.
                State.owners[ids[i]] = i % 6; State.troops[ids[i]] = 2;
            }
            State.player = firstPlayer < 0 ? random(6) : firstPlayer;
            State.reserve = Reinforcements(State.player);
            State.draftTotalGranted = State.reserve;
            State.draftAidUsed = 0;
            // Bot seats share computerLevel and human seats get -1. This is set after
            // Reinforcements, which does not read bot levels.
            State.playerBotLevels = new[] { -1, computerLevel, -1, computerLevel, -1, computerLevel };
            Record("Yeni 3v3 maç. " + PlayerName(State.player) + " (" + TeamName(Team(State.player)) + ") sırası. " + IncomeNote(State.player));
        }
        /// <summary>
        /// Builds the history text from the same Income call that sets the reserve. It shows Total
        /// alongside its territory and continent parts.
        /// </summary>
        private string IncomeNote(int player) { var i = Income(player); return "+" + i.Total + " asker: " + i.territory + " bölge payı + " + i.continents + " kıta bonusu."; }
        public Region Region(int id) => regions[id];
        /// <summary>
        /// Counts by scanning every map region on each call. EndTurn, Attack and IsEliminated call
        /// it repeatedly.
        /// </summary>
        public int Owned(int player) => Map.regions.Count(r => State.owners[r.id] == player);
        /// <summary>
        /// Fixed bonus per continent name. Any name not listed earns 2.
        /// </summary>
        public int Bonus(string continent) => continent switch { "Kuzey Amerika" or "Avrupa" => 5, "Asya" => 7, "Afrika" => 3, _ => 2 };
        /// <summary>
        /// Groups regions by continent name. The owner is the first region's owner when every
        /// region in the group shares it, and -1 otherwise. The red and blue counts tally only
        /// players 0 and 1, so with more players they need not add up to total.
        /// </summary>
        public ContinentControl[] Continents() => Map.regions.GroupBy(r => r.continent).Select(c => { int firstOwner = State.owners[c.First().id]; bool allSameOwner = c.All(r => State.owners[r.id] == firstOwner); return new ContinentControl { name = c.Key, total = c.Count(), red = c.Count(r => State.owners[r.id] == 0), blue = c.Count(r => State.owners[r.id] == 1), bonus = Bonus(c.Key), owner = allSameOwner ? firstOwner : -1 }; }).ToArray();
        /// <summary>
        /// Territory income is one troop per three regions, rounded down, with a minimum of 3: 7
        /// regions give 3 and 14 give 4. Continent income sums the bonus of each continent whose
        /// Owner is this player. An eliminated player gets all zeros, and an index outside 0 to
        /// PlayerCount minus one throws.
        /// </summary>
        public ArmyIncome Income(int player)
        {
            Require(player >= 0 && player < PlayerCount, "Oyuncu geçersiz.");
            if (IsEliminated(player)) return new ArmyIncome { owned = 0, territory = 0, continents = 0 };
            int owned = Owned(player);
            return new ArmyIncome { owned = owned, territory = Math.Max(3, owned / 3), continents = Continents().Where(c => c.Owner == player).Sum(c => c.bonus) };
        }
        public int Reinforcements(int player) => Income(player).Total;
        /// <summary>
        /// Every rule violation surfaces as an InvalidOperationException carrying the player-facing
        /// message. Callers that want the message without an exception use the *Error methods
        /// instead.
        /// </summary>
        private void Require(bool condition, string text) { if (!condition) throw new InvalidOperationException(text); }
        /// <summary>
        /// Shared guard: the match must have no winner and must be in the given phase. The checks
        /// run in that order, so a finished match reports the finished message.
        /// </summary>
        private void Active(Phase phase) { Require(State.winner < 0, "Maç sona erdi."); Require(State.phase == phase, "Bu işlem için uygun aşamada değilsin."); }
        /// <summary>
        /// Checks that the id exists before indexing owners, then that the active player owns it.
        /// </summary>
        private void Source(int id) => Require(regions.ContainsKey(id) && State.owners[id] == State.player, "Kendi bölgeni seç.");
        /// <summary>
        /// Accepts 1 through max inclusive. A max below 1 makes every amount fail.
        /// </summary>
        private void Amount(int n, int max) => Require(n >= 1 && n <= max, "Geçerli bir asker miktarı seç.");
        /// <summary>
        /// Newest entries go first, prefixed with the turn number. The list is trimmed to 60 by
        /// dropping the oldest, and Restore rejects histories longer than 60.
        /// </summary>
        public void Record(string text) { State.history.Insert(0, "Tur " + State.turn + " · " + text); if (State.history.Count > 60) State.history.RemoveAt(60); }
        /// <summary>
        /// Sums the free room under the effective cap across the player's regions. A region already
        /// above the cap counts as 0, never as a negative amount. Example: cap 10 with regions at 7
        /// and 10 gives 3. Returns 0 when there is no state.
        /// </summary>
        public int TotalRemainingDraftCapacity(int player)
        {
            if (State == null || State.owners == null || State.troops == null) return 0;
            int cap = EffectiveArmyCap;
            int total = 0;
            foreach (var region in Map.regions)
            {
                if (State.owners[region.id] == player)
                {
                    int remainingCapacity = Math.Max(0, cap - State.troops[region.id]);
                    total += remainingCapacity;
                }
            }
            return total;
        }
        /// <summary>
        /// Lets the draft end with reserve left over, but only when no owned region can take
        /// another troop. Any forced trade must be resolved first. It then clears any pending
        /// advance and moves to the attack phase, the same way NextPhase does.
        /// </summary>
        public void DiscardUnusableReserve()
        {
            Active(Phase.Draft);
            Require(!MustTrade, "Önce 5 kartından geçerli bir üçlü takas et.");
            Require(State.reserve > 0, "Kullanılamayan takviye bulunmuyor.");
            Require(TotalRemainingDraftCapacity(State.player) == 0, "Bölgelerinde hala boş kapasite bulunuyor.");
            int discarded = State.reserve;
            State.reserve = 0;
            Record("Tüm bölgeler asker sınırında (" + EffectiveArmyCap + "). Yerleştirilemeyen " + discarded + " takviye bırakıldı.");
            ClearAdvance();
            State.phase = Phase.Attack;
            Record("Saldırı aşaması.");
        }
        /// <summary>
        /// The upper bound is the smaller of the reserve and the room left under the cap. Example:
        /// reserve 5, cap 10 and a region at 8 allow 1 or 2. A region already at the cap gets its
        /// own message before the amount check.
        /// </summary>
        public void Place(int id, int n)
        {
            Active(Phase.Draft); Source(id);
            Require(State.troops[id] < EffectiveArmyCap, "Bu bölge asker sınırına (" + EffectiveArmyCap + ") ulaştı.");
            Amount(n, Math.Min(State.reserve, EffectiveArmyCap - State.troops[id]));
            State.troops[id] += n; State.reserve -= n; Record(Region(id).name + ": +" + n + " asker.");
        }
        /// <summary>
        /// Handles only draft to attack and attack to fortify. Leaving fortify goes through
        /// EndTurn, so calling this in fortify throws. Leaving the draft requires an empty reserve
        /// and no forced trade.
        /// </summary>
        public void NextPhase()
        {
            Require(State.winner < 0, "Maç sona erdi.");
            if (State.phase == Phase.Draft)
            {
                Require(!MustTrade, "Önce 5 kartından geçerli bir üçlü takas et.");
                Require(State.reserve == 0, "Önce kalan askerlerini yerleştir.");
                ClearAdvance(); State.phase = Phase.Attack; Record("Saldırı aşaması.");
                return;
            }
            if (State.phase == Phase.Attack)
            {
                ClearAdvance(); State.phase = Phase.Fortify; Record("Takviye aşaması."); return;
            }
            throw new InvalidOperationException("Turu bitir düğmesini kullan.");
        }
        /// <summary>
        /// Returns the first failing rule as a message, or null when the attack is allowed. The
        /// per-turn conquest limit is checked before the regions, so once the limit is reached
        /// every attack reports it. The source must keep one troop behind, which is why it needs at
        /// least two.
        /// </summary>
        public string AttackError(int a, int b)
        {
            if (State.winner >= 0) return "Maç sona erdi.";
            if (State.phase != Phase.Attack) return "Saldırı aşamasına geç.";
            if (MaxConquestsPerTurn > 0 && State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length && State.conquestCountThisTurn[State.player] >= MaxConquestsPerTurn)
                return "Bu tur fetih sınırına (" + MaxConquestsPerTurn + ") ulaştın.";
            if (!regions.ContainsKey(a) || State.owners[a] != State.player) return "Kendi bölgeni kaynak seç.";
            if (!regions.ContainsKey(b)) return "Bir hedef seç.";
            if (State.owners[b] == State.player) return "Rakibin bölgesini hedef seç.";
            if (IsTeamMode && Team(State.owners[b]) == Team(State.player)) return "Takım arkadaşının bölgesine saldıramazsın.";
            if (!Region(a).neighbors.Contains(b)) return "Yalnız bağlantılı bölgeye saldırabilirsin.";
            if (State.troops[a] < 2) return "Kaynakta en az iki asker olmalı."; return null;
        }
        /// <summary>
        /// Uses the same dice counts Attack picks when no count is requested. The attacker gets up
        /// to 3 dice, limited to troops minus one, and the defender up to 2, limited to troops.
        /// Example: 5 troops against 1 gives 3 dice against 1.
        /// </summary>
        public AttackForecast Forecast(int a, int b)
        {
            string error = AttackError(a, b); Require(error == null, error);
            return AttackForecast.ForDice(Math.Min(3, State.troops[a] - 1), Math.Min(2, State.troops[b]));
        }
        /// <summary>
        /// Chance per difficulty that a bot's die gets the skill bonus. Values outside the listed
        /// cases give 0.10.
        /// </summary>
        public static float BotSkillRate(BotDifficulty diff)
        {
            switch (diff)
            {
                case BotDifficulty.Acemi: return 0.00f;
                case BotDifficulty.Kolay: return 0.10f;
                case BotDifficulty.Rahat: return 0.20f;
                case BotDifficulty.Dengeli: return 0.35f;
                case BotDifficulty.Zor: return 0.50f;
                case BotDifficulty.Uzman: return 0.65f;
                default: return 0.10f;
            }
        }
        /// <summary>
        /// Returns false whenever skill dice are off. The level comes from playerBotLevels when the
        /// index falls inside it, and from computerLevel otherwise, then is cast to BotDifficulty.
        /// The roll works in thousandths: rate 0.35 succeeds when random(1000) is below 350. A zero
        /// rate returns before drawing, so it consumes no random value.
        /// </summary>
        public bool BotSkillRoll(int playerIndex)
        {
            if (State == null || !State.allowSkillDice) return false;
            var rate = BotSkillRate((BotDifficulty)(State.playerBotLevels != null && playerIndex < State.playerBotLevels.Length ? State.playerBotLevels[playerIndex] : State.computerLevel));
            if (rate <= 0) return false;
            int roll = random(1000);
            return roll < (int)(rate * 1000);
        }
        /// <summary>
        /// Rolls count dice of 1 to 6 and sorts them highest first, so index 0 pairs the best
        /// attacker die with the best defender die.
        /// </summary>
        private int[] Roll(int count) => Enumerable.Range(0, count).Select(_ => random(6) + 1).OrderByDescending(x => x).ToArray();
        /// <summary>
        /// Automatic attack with the largest dice counts. Each side owned by a bot may earn a +1
        /// bonus through BotSkillRoll. These rolls happen before AttackError runs inside the main
        /// overload, so they draw random values before the attack is validated.
        /// </summary>
        public Battle Attack(int a, int b)
        {
            var aBonus = IsBot(State.owners[a]) && BotSkillRoll(State.owners[a]) ? 1 : 0;
            var bBonus = IsBot(State.owners[b]) && BotSkillRoll(State.owners[b]) ? 1 : 0;
            return Attack(a, b, -1, -1, aBonus, bBonus, 0, 0);
        }
        /// <summary>
        /// Turns the success flags into bonuses of 1 or 0 and passes no combat cards.
        /// </summary>
        public Battle Attack(int a, int b, int requestedAttackDice, int requestedDefenseDice, bool attackSkillSuccess, bool defenseSkillSuccess)
        {
            return Attack(a, b, requestedAttackDice, requestedDefenseDice, attackSkillSuccess ? 1 : 0, defenseSkillSuccess ? 1 : 0, 0, 0);
        }
        /// <summary>
        /// Resolves one round of dice in this order: validate, choose dice counts, roll, optionally
        /// raise each side's lowest die, compare pairs, apply losses, then handle capture,
        /// elimination and victory. Any pending advance is cleared first, so a new attack gives up
        /// the previous capture's extra move.
        /// </summary>
        public Battle Attack(int a, int b, int requestedAttackDice, int requestedDefenseDice, int attackBonus, int defenseBonus, int attackerCard = 0, int defenderCard = 0)
        {
            string error = AttackError(a, b);
            Require(error == null, error);
            ClearAdvance();
            // Below format 8 the bonuses are clamped to 0 or 1 and the cards are dropped, so those
            // states never see a larger bonus or an active card.
            if (State != null && State.version < 8)
            {
                attackBonus = Math.Min(1, Math.Max(0, attackBonus)); defenseBonus = Math.Min(1, Math.Max(0, defenseBonus));
                attackerCard = 0; defenderCard = 0;
            }
            int maximumAttackDice = Math.Min(3, State.troops[a] - 1);
            // A positive requested count is clamped into 1 to the maximum; zero or a negative
            // value means the maximum. Example: 2 troops in the source allow one attack die, so a
            // request of 3 becomes 1.
            int attackDiceCount = requestedAttackDice > 0 ? Math.Clamp(requestedAttackDice, 1, maximumAttackDice) : maximumAttackDice;
            int maximumDefenseDice = Math.Min(2, State.troops[b]);
            int defenseDiceCount = requestedDefenseDice > 0 ? Math.Clamp(requestedDefenseDice, 1, maximumDefenseDice) : maximumDefenseDice;
            var battle = new Battle { source = a, target = b, attacker = State.owners[a], defender = State.owners[b], sourceBefore = State.troops[a], targetBefore = State.troops[b] };
            battle.attackerActiveCard = attackerCard; battle.defenderActiveCard = defenderCard;
            battle.attackBonusEarned = attackBonus; battle.defenseBonusEarned = defenseBonus;
            battle.baseAttackDice = Roll(attackDiceCount);
            battle.baseDefenseDice = Roll(defenseDiceCount);
            int baselineAttackerLosses = 0;
            int baselineDefenderLosses = 0;
            // Losses without any bonus are computed first so the result can report whether a bonus
            // changed the outcome. Ties go to the defender: attack 5, 3 against defense 5, 2 costs
            // each side one troop.
            int baselineRolls = Math.Min(battle.baseAttackDice.Length, battle.baseDefenseDice.Length);
            for (int index = 0; index < baselineRolls; index++)
            {
                if (battle.baseAttackDice[index] > battle.baseDefenseDice[index]) baselineDefenderLosses++;
                else baselineAttackerLosses++;
            }
            // The bonus goes to the lowest die, which is last after the descending sort, and
            // cannot push it above 6. Example: attack 6, 4, 2 with bonus 1 becomes 6, 4, 3, with
            // the boosted die at index 2. A raw 6 stays 6, so attackBonusApplied is 0. After
            // re-sorting, IndexOf returns the first die with the boosted value, which can be an
            // equal die higher in the list.
            if (State.allowSkillDice && attackBonus > 0 && battle.baseAttackDice.Length > 0)
            {
                var boostedAttackPool = (int[])battle.baseAttackDice.Clone();
                int attackBoostedIndex = boostedAttackPool.Length - 1;
                int attackRawValue = boostedAttackPool[attackBoostedIndex];
                int attackBoostedFinalValue = Math.Min(6, attackRawValue + attackBonus);
                battle.attackBoostedDieRaw = attackRawValue;
                battle.attackBoostedDieFinal = attackBoostedFinalValue;
                battle.attackBonusApplied = attackBoostedFinalValue - attackRawValue;
                battle.attackSkillApplied = true;
                boostedAttackPool[attackBoostedIndex] = attackBoostedFinalValue;
                battle.skillAttackDice = boostedAttackPool.OrderByDescending(x => x).ToArray();
                battle.attackSkillBonusIndex = Array.IndexOf(battle.skillAttackDice, attackBoostedFinalValue);
            }
            else
            {
                // Without a bonus, the skill pool is a copy of the base roll. The boosted-die
                // fields still record the lowest die, with the raw value equal to the final one.
                battle.skillAttackDice = (int[])battle.baseAttackDice.Clone();
                battle.attackSkillApplied = false;
                battle.attackSkillBonusIndex = -1;
                battle.attackBonusApplied = 0;
                if (battle.baseAttackDice.Length > 0)
                {
                    battle.attackBoostedDieRaw = battle.baseAttackDice[battle.baseAttackDice.Length - 1];
                    battle.attackBoostedDieFinal = battle.attackBoostedDieRaw;
                }
            }
            // Same rule for the defender: the lowest die is raised, capped at 6, and located again
            // after re-sorting.
            if (State.allowSkillDice && defenseBonus > 0 && battle.baseDefenseDice.Length > 0)
            {
                var boostedDefensePool = (int[])battle.baseDefenseDice.Clone();
                int defenseBoostedIndex = boostedDefensePool.Length - 1;
                int defenseRawValue = boostedDefensePool[defenseBoostedIndex];
                int defenseBoostedFinalValue = Math.Min(6, defenseRawValue + defenseBonus);
                battle.defenseBoostedDieRaw = defenseRawValue;
                battle.defenseBoostedDieFinal = defenseBoostedFinalValue;
                battle.defenseBonusApplied = defenseBoostedFinalValue - defenseRawValue;
                battle.defenseSkillApplied = true;
                boostedDefensePool[defenseBoostedIndex] = defenseBoostedFinalValue;
                battle.skillDefenseDice = boostedDefensePool.OrderByDescending(x => x).ToArray();
                battle.defenseSkillBonusIndex = Array.IndexOf(battle.skillDefenseDice, defenseBoostedFinalValue);
            }
            else
            {
                battle.skillDefenseDice = (int[])battle.baseDefenseDice.Clone();
                battle.defenseSkillApplied = false;
                battle.defenseSkillBonusIndex = -1;
                battle.defenseBonusApplied = 0;
                if (battle.baseDefenseDice.Length > 0)
                {
                    battle.defenseBoostedDieRaw = battle.baseDefenseDice[battle.baseDefenseDice.Length - 1];
                    battle.defenseBoostedDieFinal = battle.defenseBoostedDieRaw;
                }
            }
            // The boosted pool is used only when skill dice are allowed and that side's bonus was
            // applied. Otherwise the base roll decides.
            battle.attackDice = State.allowSkillDice && battle.attackSkillApplied ? battle.skillAttackDice : battle.baseAttackDice;
            battle.defenseDice = State.allowSkillDice && battle.defenseSkillApplied ? battle.skillDefenseDice : battle.baseDefenseDice;
            int comparisons = Math.Min(battle.attackDice.Length, battle.defenseDice.Length);
            for (int i = 0; i < comparisons; i++)
            {
                if (battle.attackDice[i] > battle.defenseDice[i]) battle.lostDefense++; else battle.lostAttack++;
            }
            // True whenever the losses differ from the unboosted comparison, whichever side's
            // bonus caused the change. attackBonusUncompared marks a boosted attack die outside
            // the compared pairs. Example: 3 attack dice against 2 defense dice compare only
            // indices 0 and 1, so a bonus landing at index 2 changes nothing.
            battle.attackBonusAlteredOutcome = battle.lostAttack != baselineAttackerLosses || battle.lostDefense != baselineDefenderLosses;
            if (battle.attackSkillApplied && battle.attackSkillBonusIndex >= comparisons)
            {
                battle.attackBonusUncompared = true;
            }
            State.troops[a] -= battle.lostAttack; State.troops[b] -= battle.lostDefense;
            // A capture happens only when the target is emptied. The conquest counter feeds the
            // per-turn limit in AttackError, and capturedThisTurn earns a card at EndTurn.
            if (State.troops[b] == 0)
            {
                battle.captured = true;
                State.capturedThisTurn = true;
                if (State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length)
                    State.conquestCountThisTurn[State.player]++;
                // Moves as many troops as attack dice rolled, limited so that one troop stays in
                // the source and limited by the cap. Example: 3 dice with 5 troops left in the
                // source moves 3 and leaves 2.
                int oldOwner = battle.defender; State.owners[b] = State.player; battle.moved = Math.Min(Math.Min(battle.attackDice.Length, State.troops[a] - 1), EffectiveArmyCap);
                State.troops[a] -= battle.moved; State.troops[b] = battle.moved;
                // Losing the last region eliminates the former owner; the flag is set when the
                // array covers that index. The whole hand moves to the conqueror, which can bring
                // the conqueror to five or more cards and force a trade at their next draft.
                if (Owned(oldOwner) == 0)
                {
                    if (State.eliminated != null && oldOwner < State.eliminated.Length)
                        State.eliminated[oldOwner] = true;
                    var hand = Hand(oldOwner); int cardCount = hand.Count;
                    if (cardCount > 0)
                    {
                        Hand(State.player).AddRange(hand); hand.Clear();
                        Record(PlayerName(oldOwner) + " elendi! " + cardCount + " kartı " + PlayerName(State.player) + " oyuncusuna devredildi.");
                    }
                    else Record(PlayerName(oldOwner) + " elendi!");
                }
            }
            battle.sourceAfter = State.troops[a]; battle.targetAfter = State.troops[b];
            // An extra advance is offered only when the source still holds more than one troop.
            // FinishCaptureAdvance and AdvanceMaximum read this pair, and 0 means none is pending.
            if (battle.captured && State.troops[a] > 1) { State.advanceSource = a; State.advanceTarget = b; }
            Record(Region(a).name + " → " + Region(b).name + ": kayıp " + battle.lostAttack + " / " + battle.lostDefense + (battle.captured ? " · Fetih!" : ""));
            // In team mode the match is won when every region belongs to the active player's team,
            // and winner stores the team index. Otherwise winner stores the player index once that
            // player owns every region. Either way the phase becomes Finished, which Restore
            // requires to coincide with winner >= 0.
            if (IsTeamMode)
            {
                int myTeam = Team(State.player);
                if (Map.regions.Count(r => Team(State.owners[r.id]) == myTeam) == Map.regions.Length)
                {
                    ClearAdvance();
                    State.winner = myTeam;
                    State.phase = Phase.Finished;
                    Record(TeamName(myTeam) + " tüm dünyayı ele geçirdi. Zafer!");
                }
            }
            else
            {
                if (Owned(State.player) == Map.regions.Length) { ClearAdvance(); State.winner = State.player; State.phase = Phase.Finished; Record("42 bölge ele geçirildi. Zafer!"); }
            }
            return battle;
        }
        /// <summary>
        /// Region id 0 marks that no advance is pending. Restore accepts either 0, 0 or a valid
        /// adjacent owned pair.
        /// </summary>
        public void ClearAdvance() { State.advanceSource = State.advanceTarget = 0; }
        /// <summary>
        /// Limits the extra move to source troops minus one and to the room left in the target.
        /// Example: source 6, target 3 and cap 10 give min(5, 7) = 5.
        /// </summary>
        public int AdvanceMaximum => State.advanceSource > 0 ? Math.Min(State.troops[State.advanceSource] - 1, EffectiveArmyCap - State.troops[State.advanceTarget]) : 0;
        /// <summary>
        /// Completes or declines the extra move after the last capture; extra 0 only clears the
        /// pending pair. In tactical matches the last units in the source list move to the target,
        /// while the troop counts change by extra directly.
        /// </summary>
        public void FinishCaptureAdvance(int extra)
        {
            Active(Phase.Attack); Require(State.advanceSource > 0 && State.advanceTarget > 0, "Ek asker aktarımı yalnız son fetihte yapılabilir.");
            Require(extra >= 0 && extra <= AdvanceMaximum, "Kaynakta en az bir asker bırak.");
            int src = State.advanceSource;
            int dst = State.advanceTarget;
            if (extra > 0 && State.isTacticalBirlikMatch && State.tacticalArmies != null)
            {
                var fromArmy = State.tacticalArmies[src];
                var toArmy = State.tacticalArmies[dst];
                if (fromArmy != null && toArmy != null)
                {
                    var unitsToMove = fromArmy.units.Skip(Math.Max(0, fromArmy.units.Count - extra)).Take(extra).ToList();
                    foreach (var unit in unitsToMove)
                    {
                        fromArmy.units.Remove(unit);
                        toArmy.units.Add(unit);
                    }
                }
            }
            State.troops[src] -= extra; State.troops[dst] += extra; if (extra > 0) Record(Region(src).name + " → " + Region(dst).name + ": fetih sonrası +" + extra + " asker."); ClearAdvance();
        }
        public bool Connected(int a, int b) => OwnedPath(a, b).Length > 0;
        /// <summary>
        /// Breadth-first search from a to b through regions owned by the active player or, in team
        /// mode, by teammates. The target must be the player's own region or a living ally's.
        /// Returns the region ids from a to b inclusive along a path with the fewest steps, or an
        /// empty array when none exists. prev maps each reached region to its predecessor, and -1
        /// marks the start.
        /// </summary>
        public int[] OwnedPath(int a, int b)
        {
            if (!regions.ContainsKey(a) || !regions.ContainsKey(b)) return Array.Empty<int>();
            if (State.owners[a] != State.player) return Array.Empty<int>();
            bool ownsTarget = State.owners[b] == State.player;
            bool allyTarget = IsTeamMode && Team(State.owners[b]) == Team(State.player) && !IsEliminated(State.owners[b]);
            if (!ownsTarget && !allyTarget) return Array.Empty<int>();
            var prev = new Dictionary<int, int> { [a] = -1 };
            var queue = new Queue<int>();
            queue.Enqueue(a);
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                if (current == b)
                {
                    var path = new List<int>();
                    int step = b;
                    // Walks predecessors back from b to the -1 marker, then reverses the list so
                    // it runs from the source.
                    while (step != -1) { path.Add(step); step = prev[step]; }
                    path.Reverse();
                    return path.ToArray();
                }
                foreach (int n in Region(current).neighbors)
                    if ((State.owners[n] == State.player || (IsTeamMode && Team(State.owners[n]) == Team(State.player))) && !prev.ContainsKey(n))
                    {
                        prev.Add(n, current);
                        queue.Enqueue(n);
                    }
            }
            return Array.Empty<int>();
        }
        /// <summary>
        /// True only when distant moves are enabled and no friendly path links the two regions. Ids
        /// outside 1 to 42 give false.
        /// </summary>
        public bool IsDistantFortify(int fromRegionId, int toRegionId)
        {
            if (State == null) return false;
            if (fromRegionId <= 0 || fromRegionId > 42) return false;
            if (toRegionId <= 0 || toRegionId > 42) return false;
            if (!State.allowDistantFortify) return false;
            return !Connected(fromRegionId, toRegionId);
        }
        /// <summary>
        /// The source keeps one troop and the target cannot exceed the cap. A distant move allows
        /// only half the movable troops, rounded up. Example: a source of 8 has 7 movable, so a
        /// distant move allows (7 + 1) / 2 = 4, further limited by the target's room.
        /// </summary>
        public int MaxFortifyAmount(int fromRegionId, int toRegionId)
        {
            if (State == null || fromRegionId <= 0 || fromRegionId > 42 || toRegionId <= 0 || toRegionId > 42) return 0;
            int available = State.troops[fromRegionId] - 1;
            if (available <= 0) return 0;
            int capacity = EffectiveArmyCap - State.troops[toRegionId];
            if (capacity <= 0) return 0;
            if (IsDistantFortify(fromRegionId, toRegionId))
                return Math.Min((available + 1) / 2, capacity);
            return Math.Min(available, capacity);
        }
        /// <summary>
        /// Half of this turn's granted reserve, and at least 1 once anything was granted: 7 gives
        /// 3, 1 gives 1 and 0 gives 0. Trades raise draftTotalGranted, so they raise the budget
        /// too.
        /// </summary>
        public int DraftAidBudget => State != null && State.draftTotalGranted > 0 ? Math.Max(1, State.draftTotalGranted / 2) : 0;
        public int RemainingDraftAidBudget
        {
            get
            {
                if (State == null) return 0;
                return Math.Max(0, DraftAidBudget - State.draftAidUsed);
            }
        }
        /// <summary>
        /// Checks run in order and the first failure is returned: match over, draft phase, team
        /// mode and the aid rule, then a valid region owned by a living teammate rather than the
        /// player. After that the amount is checked against the reserve, the remaining budget and
        /// the target's room under the cap. null means the donation is allowed.
        /// </summary>
        public string DonateAidError(int targetRegion, int amount)
        {
            if (State.winner >= 0) return "Maç sona erdi.";
            if (State.phase != Phase.Draft) return "Yerleştirme aşamasına geç.";
            if (!IsTeamMode) return "Takviye yardımı yalnızca takım modunda kullanılabilir.";
            if (!State.allowDraftAid) return "Takviye yardımı bu maçın kurallarında etkin değil.";
            if (!regions.ContainsKey(targetRegion)) return "Geçerli bir hedef bölge seç.";
            int targetOwner = State.owners[targetRegion];
            if (targetOwner == State.player) return "Kendi bölgene doğrudan yerleştirme yap.";
            if (Team(targetOwner) != Team(State.player)) return "Takviye yardımı yalnızca müttefikine yapılabilir.";
            if (IsEliminated(targetOwner)) return "Elenmiş müttefike yardım gönderilemez.";
            if (amount <= 0) return "En az 1 asker bağışlamalısın.";
            if (amount > State.reserve) return "Yeterli yerleştirme rezervin yok.";
            if (amount > RemainingDraftAidBudget) return "Bu tur kalan müttefik yardım bütçeni (" + RemainingDraftAidBudget + ") aşıyorsun.";
            if (State.troops[targetRegion] >= EffectiveArmyCap) return "Hedef bölge asker sınırına (" + EffectiveArmyCap + ") ulaştı.";
            if (State.troops[targetRegion] + amount > EffectiveArmyCap) return "Hedef bölge en fazla " + (EffectiveArmyCap - State.troops[targetRegion]) + " asker kabul edebilir.";
            return null;
        }
        /// <summary>
        /// Moves troops from the player's reserve onto an ally's region and charges the same amount
        /// to the aid budget. The ally's own reserve is not touched.
        /// </summary>
        public void DonateAid(int targetRegion, int amount)
        {
            string error = DonateAidError(targetRegion, amount);
            Require(error == null, error);
            State.troops[targetRegion] += amount;
            State.reserve -= amount;
            State.draftAidUsed += amount;
            int owner = State.owners[targetRegion];
            Record(Region(targetRegion).name + " (" + PlayerName(owner) + "): " + amount + " müttefik takviye yardımı yapıldı.");
        }
        /// <summary>
        /// Only one fortify is allowed per turn; State.fortified tracks it and EndTurn resets it.
        /// The target may be the player's own region or a living teammate's. Connectivity is
        /// required only when distant moves are disabled. With them enabled, an unconnected move
        /// passes here and MaxFortifyAmount halves it.
        /// </summary>
        public string FortifyError(int a, int b)
        {
            if (State.winner >= 0) return "Maç sona erdi.";
            if (State.phase != Phase.Fortify) return "Takviye aşamasına geç.";
            if (State.fortified) return "Bu tur aktarım hakkını kullandın.";
            if (a == b) return "Farklı hedef seç.";
            if (!regions.ContainsKey(a) || State.owners[a] != State.player) return "Kendi bölgeni kaynak seç.";
            if (!regions.ContainsKey(b)) return "Bir hedef seç.";
            int target_owner = State.owners[b];
            bool own_target = target_owner == State.player;
            bool ally_target = IsTeamMode && Team(target_owner) == Team(State.player);
            if (!own_target && !ally_target) return "Hedef bölge sana veya müttefikine ait olmalı.";
            if (ally_target && IsEliminated(target_owner)) return "Elenmiş müttefike takviye gönderilemez.";
            if (!State.allowDistantFortify && !Connected(a, b))
                return ally_target ? "Müttefikine kesintisiz dost bölge hattı bulunmuyor." : "Kendi bağlı bölgelerin arasında aktarım yap.";
            if (State.troops[a] < 2) return "Kaynakta en az iki asker olmalı.";
            if (State.troops[b] >= EffectiveArmyCap) return "Hedef bölge asker sınırına (" + EffectiveArmyCap + ") ulaştı.";
            return null;
        }
        /// <summary>
        /// The amount is checked against MaxFortifyAmount after the rule checks. In tactical
        /// matches the first n units move and both troop counts are reset to the unit counts, which
        /// keeps the two equal.
        /// </summary>
        public void Fortify(int a, int b, int n)
        {
            string error = FortifyError(a, b);
            Require(error == null, error);
            int maximum = MaxFortifyAmount(a, b);
            Amount(n, maximum);
            if (State.isTacticalBirlikMatch && State.tacticalArmies != null)
            {
                var fromArmy = State.tacticalArmies[a];
                var toArmy = State.tacticalArmies[b];
                if (fromArmy != null && toArmy != null)
                {
                    var unitsToMove = fromArmy.units.Take(n).ToList();
                    foreach (var unit in unitsToMove)
                    {
                        fromArmy.units.Remove(unit);
                        toArmy.units.Add(unit);
                    }
                    State.troops[a] = fromArmy.units.Count;
                    State.troops[b] = toArmy.units.Count;
                }
                else
                {
                    State.troops[a] -= n;
                    State.troops[b] += n;
                }
            }
            else
            {
                State.troops[a] -= n;
                State.troops[b] += n;
            }
            State.fortified = true;
            int target_owner = State.owners[b];
            // Computed after the move. Owners do not change here, so the connectivity answer
            // matches the one before the move.
            bool distant = IsDistantFortify(a, b);
            if (target_owner != State.player)
                Record(Region(a).name + " → " + Region(b).name + " (" + PlayerName(target_owner) + "): " + n + (distant ? " uzak nakil ile müttefik desteği aktarıldı." : " müttefik desteği aktarıldı."));
            else
                Record(Region(a).name + " → " + Region(b).name + ": " + n + (distant ? " asker uzak nakil ile aktarıldı." : " asker aktarıldı."));
        }
        /// <summary>
        /// A capture this turn adds one card drawn from random(3), a type from 0 to 2, which is the
        /// range Restore accepts. The next player is the first one after the current player,
        /// wrapping around, who is not eliminated and owns a region; if none qualifies, the current
        /// player keeps the turn. Example: with six players, current player 4, and players 5 and 0
        /// eliminated, player 1 goes next.
        /// </summary>
        public void EndTurn()
        {
            Active(Phase.Fortify);
            Require(State.turn < MaximumTurn, "Bu maçın tur sınırına ulaşıldı.");
            if (State.capturedThisTurn)
            {
                Hand(State.player).Add(random.Invoke(3));
                Record("Bu tur fetih yaptığın için 1 kart kazandın.");
            }
            if (State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length)
            {
                State.conquestCountThisTurn[State.player] = 0;
            }
            State.capturedThisTurn = false; State.fortified = false;
            int nextCandidate = State.player;
            int playerCount = PlayerCount;
            for (int offset = 1; offset <= playerCount; offset++)
            {
                int candidate = (State.player + offset) % playerCount;
                if (!IsEliminated(candidate) && Owned(candidate) > 0)
                {
                    nextCandidate = candidate;
                    break;
                }
            }
            State.player = nextCandidate;
            State.turn++;
            State.phase = Phase.Draft;
            // Also resets the incoming player's conquest counter, so a count left from their
            // previous turn cannot carry into the limit check.
            if (State.conquestCountThisTurn != null && State.player < State.conquestCountThisTurn.Length)
            {
                State.conquestCountThisTurn[State.player] = 0;
            }
            // The new reserve and the aid-budget base both come from the incoming player's income.
            State.reserve = Reinforcements(State.player);
            State.draftTotalGranted = State.reserve;
            State.draftAidUsed = 0;
            string turnText = IsTeamMode
                ? PlayerName(State.player) + " (" + TeamName(Team(State.player)) + ") sırası. " + IncomeNote(State.player)
                : (State.player == 0 ? "Kırmızı" : "Mavi") + " oyuncunun sırası. " + IncomeNote(State.player);
            Record(turnText);
        }
        /// <summary>
        /// Prefers the per-player hand list. Without one, player 0 maps to redCards and any other
        /// index maps to blueCards.
        /// </summary>
        public List<int> Hand(int player)
        {
            if (State.hands != null && player >= 0 && player < State.hands.Length && State.hands[player] != null)
                return State.hands[player].cards;
            return player == 0 ? State.redCards : State.blueCards;
        }
        /// <summary>
        /// Five or more cards in the active player's hand block leaving the draft until a trade is
        /// made.
        /// </summary>
        public bool MustTrade => Hand(State.player).Count >= 5;
        /// <summary>
        /// The bonus grows with the match-wide trade count: 4, 6, 8, 10, 12 and 15 for the first
        /// six trades, then 5 more each time. The seventh trade, when trades is 6, gives 20.
        /// </summary>
        public int NextCardBonus { get { int[] values = { 4, 6, 8, 10, 12, 15 }; return State.trades < values.Length ? values[State.trades] : 15 + (State.trades - 5) * 5; } }
        /// <summary>
        /// A valid set is three distinct, in-range indices whose cards are all one type or all
        /// different. With card types 0 to 2, that means three of a kind or one of each. A pair
        /// plus another type gives 2 distinct types and fails.
        /// </summary>
        public bool ValidCardSet(int[] indices, int player)
        {
            var hand = Hand(player);
            if (indices == null || indices.Length != 3 || indices.Distinct().Count() != 3 || indices.Any(i => i < 0 || i >= hand.Count)) return false;
            int distinctTypes = indices.Select(i => hand[i]).Distinct().Count();
            return distinctTypes == 1 || distinctTypes == 3;
        }
        /// <summary>
        /// Tries index triples in increasing order and returns the first valid one, or null if
        /// there is none. A player of -1 means the active player.
        /// </summary>
        public int[] FindCardSet(int player = -1)
        {
            if (player < 0) player = State.player;
            int handCount = Hand(player).Count;
            for (int a = 0; a < handCount; a++) for (int b = a + 1; b < handCount; b++) for (int c = b + 1; c < handCount; c++)
                    {
                        var set = new[] { a, b, c }; if (ValidCardSet(set, player)) return set;
                    }
            return null;
        }
        /// <summary>
        /// Trades only during the draft. Indices are removed from highest to lowest so the
        /// remaining indices stay valid: for 1, 4, 2 the removals are 4, then 2, then 1. The
        /// reserve check keeps the reserve at or below MaximumReserve after the bonus is added. The
        /// bonus also raises the ally-aid base.
        /// </summary>
        public int TradeCards(int[] indices)
        {
            Active(Phase.Draft); Require(ValidCardSet(indices, State.player), "Üç aynı türden veya her türden bir kart seç.");
            Require(State.trades < MaximumTrades, "Bu maçın kart takası sınırına ulaşıldı.");
            int bonus = NextCardBonus; Require(State.reserve <= MaximumReserve - bonus, "Önce elindeki asker hakkını yerleştir.");
            foreach (int index in indices.OrderByDescending(i => i)) Hand(State.player).RemoveAt(index);
            State.reserve += bonus; State.draftTotalGranted += bonus; State.trades++; Record("3 kart takas edildi: +" + bonus + " asker hakkı."); return bonus;
        }
        /// <summary>
        /// Checks a saved state and adopts it only at the end, so a failed check leaves the current
        /// State unchanged, though the object passed in may already be partly rewritten. Format 3
        /// is moved to per-player arrays. Formats 4 and 5 get default caps, colors and counters,
        /// while formats 6 to 9 must carry them. Shared checks then cover bot levels, card stocks,
        /// tactical armies, phase, trades, history and the pending advance.
        /// </summary>
        public void Restore(MatchState s)
        {
            Require(s != null && s.version >= 3 && s.version <= 9 && s.turn >= 1 && s.turn <= MaximumTurn && s.winner >= -1 && s.winner <= 5 && Enum.IsDefined(typeof(Phase), s.phase) && s.reserve >= 0 && s.reserve <= MaximumReserve, "Kayıt biçimi geçersiz.");
            // The 43-entry owners and troops arrays are indexed by region id. winner may be up to
            // 5 here; each format narrows it below.
            Require(s.owners != null && s.troops != null && s.owners.Length == 43 && s.troops.Length == 43 && s.history != null && s.history.Count <= 60, "Kayıt eksik.");

            if (s.version == 3)
            {
                // Format 3 has exactly two players, owners 0 or 1, and at most 5 cards per hand until
                // the match is won (the winner takes the loser's hand).
                Require(s.player >= 0 && s.player <= 1 && s.winner >= -1 && s.winner <= 1, "Kayıt oyuncu/zafer geçersiz."); foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] <= 1 && s.troops[r.id] >= 1 && s.troops[r.id] <= MaximumArmy, "Bölge kaydı geçersiz.");
                Require(s.redCards != null && s.blueCards != null && (s.winner >= 0 || s.redCards.Count <= 5 && s.blueCards.Count <= 5) && s.redCards.Concat(s.blueCards).All(c => c >= 0 && c <= 2), "Kart kaydı geçersiz.");
                // Missing multi-player fields get the same two-player layout NewMatch builds, so
                // later code can rely on the per-player arrays.
                s.playerCount = 2; s.isTeamMode = false; s.gameMode = "standard";
                if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = "Elif";
                if (string.IsNullOrEmpty(s.player2Name)) s.player2Name = "Kerem";
                s.playerNames = new[] { s.player1Name, s.player2Name };
                s.playerTeams = new[] { 0, 1 };
                s.playerIsBot = new[] { false, s.computerOpponent };
                s.eliminated = new bool[2];
                s.hands = new[] { new CardHand { cards = s.redCards }, new CardHand { cards = s.blueCards } };
                // A format 3 win requires the winner to be the active player and to own every
                // region.
                if (s.winner >= 0) Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz.");
                s.teamAName = "";
                s.teamBName = "";
                s.maxConquestsPerTurn = 0;
                s.maxArmyPerTerritory = 0;
                s.playerColors = new[] { 0, 1 };
                s.conquestCountThisTurn = new int[2];
            }
            else if (s.version == 4)
            {
                // Format 4 allows only 2 or 6 players, and team mode only with 6. A team win
                // requires the team of every region's owner to equal winner.
                Require(s.playerCount == 2 || s.playerCount == 6, "Oyuncu sayısı geçersiz.");
                Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
                foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= 1 && s.troops[r.id] <= MaximumArmy, "Bölge kaydı geçersiz.");
                Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
                Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
                if (s.isTeamMode)
                {
                    Require(s.playerCount == 6, "Takım modu için 6 oyuncu gerekir.");
                    if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz.");
                }
                else
                {
                    if (s.winner >= 0) Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz.");
                }
                // Names are replaced by numbered labels when missing or too short. Caps and
                // conquest counters, which this format lacks, get defaults, and colors become 0 to
                // playerCount minus one.
                if (s.playerNames == null || s.playerNames.Length < s.playerCount)
                    s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
                if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
                if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
                if (s.redCards == null) s.redCards = s.hands[0].cards;
                if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
                s.teamAName = "";
                s.teamBName = "";
                s.maxConquestsPerTurn = 0;
                s.maxArmyPerTerritory = 0;
                s.playerColors = Enumerable.Range(0, s.playerCount).Select(i => i % 6).ToArray();
                s.conquestCountThisTurn = new int[s.playerCount];
            }
            else if (s.version == 5)
            {
                // Format 5 accepts 2 to 6 players, with 1 to 3 on each team, every player on team
                // 0 or 1, and at least one human.
                Require(s.playerCount >= 2 && s.playerCount <= 6, "Oyuncu sayısı geçersiz.");
                Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
                foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= 1 && s.troops[r.id] <= MaximumArmy, "Bölge kaydı geçersiz.");
                Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
                Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
                int teamACount = s.playerTeams.Count(t => t == 0);
                int teamBCount = s.playerTeams.Count(t => t == 1);
                Require(teamACount >= 1 && teamACount <= 3 && teamBCount >= 1 && teamBCount <= 3 && teamACount + teamBCount == s.playerCount, "Takım dağılımı geçersiz.");
                Require(s.playerIsBot.Any(b => !b), "En az bir insan oyuncu bulunmalıdır.");
                if (s.isTeamMode)
                {
                    if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz.");
                }
                else
                {
                    if (s.winner >= 0) Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz.");
                }
                if (s.playerNames == null || s.playerNames.Length < s.playerCount)
                    s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
                if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
                if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
                if (s.redCards == null && s.hands.Length > 0) s.redCards = s.hands[0].cards;
                if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
                s.teamAName = "";
                s.teamBName = "";
                s.maxConquestsPerTurn = 0;
                s.maxArmyPerTerritory = 0;
                s.playerColors = Enumerable.Range(0, s.playerCount).Select(i => i % 6).ToArray();
                s.conquestCountThisTurn = new int[s.playerCount];
            }
            else if (s.version == 6)
            {
                // From format 6 on, caps must be among the config options and troops must fit
                // under the saved cap. Colors must be distinct values from 0 to 5, and the active
                // player's conquest count may not exceed the limit. Tactical matches accept
                // regions with 0 troops.
                Require(s.playerCount >= 2 && s.playerCount <= 6, "Oyuncu sayısı geçersiz.");
                Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
                Require(MatchConfig.ConquestLimitOptions.Contains(s.maxConquestsPerTurn), "Geçersiz fetih sınırı kaydı.");
                Require(MatchConfig.ArmyCapOptions.Contains(s.maxArmyPerTerritory), "Geçersiz bölge asker sınırı kaydı.");
                int maxTroops = s.maxArmyPerTerritory > 0 ? s.maxArmyPerTerritory : MaximumArmy;
                int minTroops = s.isTacticalBirlikMatch ? 0 : 1;
                foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= minTroops && s.troops[r.id] <= maxTroops, "Bölge kaydı geçersiz.");
                Require(s.playerColors != null && s.playerColors.Length == s.playerCount, "Oyuncu renk kaydı eksik.");
                Require(s.playerColors.All(c => c >= 0 && c <= 5), "Oyuncu rengi geçersiz.");
                Require(s.playerColors.Distinct().Count() == s.playerCount, "Oyuncu renkleri benzersiz olmalıdır.");
                Require(s.conquestCountThisTurn != null && s.conquestCountThisTurn.Length == s.playerCount, "Fetih sayacı kaydı eksik.");
                Require(s.conquestCountThisTurn.All(c => c >= 0), "Fetih sayacı negatif olamaz.");
                if (s.maxConquestsPerTurn > 0) Require(s.conquestCountThisTurn[s.player] <= s.maxConquestsPerTurn, "Fetih sayacı sınırı aşamaz.");
                Require(s.teamAName == null || s.teamAName.Length <= 24, "Takım A adı çok uzun.");
                Require(s.teamBName == null || s.teamBName.Length <= 24, "Takım B adı çok uzun.");
                Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
                Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
                int teamACount = s.playerTeams.Count(t => t == 0);
                int teamBCount = s.playerTeams.Count(t => t == 1);
                Require(teamACount >= 1 && teamACount <= 3 && teamBCount >= 1 && teamBCount <= 3 && teamACount + teamBCount == s.playerCount, "Takım dağılımı geçersiz.");
                Require(s.playerIsBot.Any(b => !b), "En az bir insan oyuncu bulunmalıdır.");
                if (s.isTeamMode)
                {
                    if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz.");
                }
                else
                {
                    if (s.winner >= 0) Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz.");
                }
                if (s.playerNames == null || s.playerNames.Length < s.playerCount)
                    s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
                if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
                if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
                if (s.redCards == null && s.hands.Length > 0) s.redCards = s.hands[0].cards;
                if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
            }
            else
            {
                // Formats 7 to 9 get the same checks as format 6; their version-specific checks
                // follow below.
                Require(s.playerCount >= 2 && s.playerCount <= 6, "Oyuncu sayısı geçersiz.");
                Require(s.player >= 0 && s.player < s.playerCount, "Aktif oyuncu geçersiz.");
                Require(MatchConfig.ConquestLimitOptions.Contains(s.maxConquestsPerTurn), "Geçersiz fetih sınırı kaydı.");
                Require(MatchConfig.ArmyCapOptions.Contains(s.maxArmyPerTerritory), "Geçersiz bölge asker sınırı kaydı.");
                int maxTroops = s.maxArmyPerTerritory > 0 ? s.maxArmyPerTerritory : MaximumArmy;
                int minTroops = s.isTacticalBirlikMatch ? 0 : 1;
                foreach (var r in Map.regions) Require(s.owners[r.id] >= 0 && s.owners[r.id] < s.playerCount && s.troops[r.id] >= minTroops && s.troops[r.id] <= maxTroops, "Bölge kaydı geçersiz.");
                Require(s.playerColors != null && s.playerColors.Length == s.playerCount, "Oyuncu renk kaydı eksik.");
                Require(s.playerColors.All(c => c >= 0 && c <= 5), "Oyuncu rengi geçersiz.");
                Require(s.playerColors.Distinct().Count() == s.playerCount, "Oyuncu renkleri benzersiz olmalıdır.");
                Require(s.conquestCountThisTurn != null && s.conquestCountThisTurn.Length == s.playerCount, "Fetih sayacı kaydı eksik.");
                Require(s.conquestCountThisTurn.All(c => c >= 0), "Fetih sayacı negatif olamaz.");
                if (s.maxConquestsPerTurn > 0) Require(s.conquestCountThisTurn[s.player] <= s.maxConquestsPerTurn, "Fetih sayacı sınırı aşamaz.");
                Require(s.teamAName == null || s.teamAName.Length <= 24, "Takım A adı çok uzun.");
                Require(s.teamBName == null || s.teamBName.Length <= 24, "Takım B adı çok uzun.");
                Require(s.hands != null && s.hands.Length == s.playerCount && s.hands.All(h => h != null && h.cards != null && h.cards.All(c => c >= 0 && c <= 2)), "Kart kaydı geçersiz.");
                Require(s.playerTeams != null && s.playerTeams.Length == s.playerCount && s.playerIsBot != null && s.playerIsBot.Length == s.playerCount && s.eliminated != null && s.eliminated.Length == s.playerCount, "Oyuncu meta kaydı eksik.");
                int teamACount = s.playerTeams.Count(t => t == 0);
                int teamBCount = s.playerTeams.Count(t => t == 1);
                Require(teamACount >= 1 && teamACount <= 3 && teamBCount >= 1 && teamBCount <= 3 && teamACount + teamBCount == s.playerCount, "Takım dağılımı geçersiz.");
                Require(s.playerIsBot.Any(b => !b), "En az bir insan oyuncu bulunmalıdır.");
                if (s.isTeamMode)
                {
                    if (s.winner >= 0) Require(s.winner >= 0 && s.winner <= 1 && Map.regions.All(r => s.playerTeams[s.owners[r.id]] == s.winner), "Takım zafer kaydı geçersiz.");
                }
                else
                {
                    if (s.winner >= 0) Require(s.winner == s.player && Map.regions.All(r => s.owners[r.id] == s.winner), "Zafer kaydı geçersiz.");
                }
                if (s.playerNames == null || s.playerNames.Length < s.playerCount)
                    s.playerNames = Enumerable.Range(0, s.playerCount).Select(i => "Oyuncu " + (i + 1)).ToArray();
                if (string.IsNullOrEmpty(s.player1Name)) s.player1Name = s.playerNames[0];
                if (string.IsNullOrEmpty(s.player2Name) && s.playerNames.Length > 1) s.player2Name = s.playerNames[1];
                if (s.redCards == null && s.hands.Length > 0) s.redCards = s.hands[0].cards;
                if (s.blueCards == null && s.hands.Length > 1) s.blueCards = s.hands[1].cards;
            }
            // The bot level range depends on format: 0 to 2 up to format 6, which BotLevel remaps,
            // and 0 to 5 afterwards. From format 7, per-player levels are required but checked
            // only for bot seats.
            if (s.version <= 6)
            {
                Require(s.computerLevel >= 0 && s.computerLevel <= 2, "Bilgisayar seviyesi kaydı geçersiz.");
            }
            else
            {
                Require(s.computerLevel >= 0 && s.computerLevel <= 5, "Bilgisayar seviyesi kaydı geçersiz.");
                Require(s.playerBotLevels != null && s.playerBotLevels.Length == s.playerCount, "Bot seviyeleri kaydı eksik.");
                Require(s.playerBotLevels.Select((lvl, idx) => !s.playerIsBot[idx] || (lvl >= 0 && lvl <= 5)).All(x => x), "Bot seviyesi kaydı geçersiz.");
                Require(s.draftTotalGranted >= 0, "Toplam takviye kaydı geçersiz.");
                Require(s.draftAidUsed >= 0, "Takviye yardımı kaydı geçersiz.");
            }
            // Combat card stocks exist only from format 8. Older states get zeroed stocks and the
            // prototype flag switched off.
            if (s.version < 8)
            {
                s.combatCardFocusStocks = new int[s.playerCount];
                s.combatCardPrecisionStocks = new int[s.playerCount];
                s.isCombatCardPrototypeMatch = false;
            }
            else
            {
                Require(s.combatCardFocusStocks != null && s.combatCardFocusStocks.Length == s.playerCount, "Odak kartı stok kaydı geçersiz.");
                Require(s.combatCardPrecisionStocks != null && s.combatCardPrecisionStocks.Length == s.playerCount, "İsabet kartı stok kaydı geçersiz.");
            }
            if (s.isTacticalBirlikMatch)
            {
                if (s.tacticalCombatRulesVersion <= 0)
                {
                    // Old v9 blobs predate rules branching and rehydrate as Legacy.
                    s.tacticalCombatRulesVersion = 1;
                }
                else
                {
                    Require(
                        s.tacticalCombatRulesVersion == 1
                        || s.tacticalCombatRulesVersion == 2,
                        "Geçersiz taktik savaş kuralları sürümü: " + s.tacticalCombatRulesVersion);
                }
                // Each region's army must exist and hold exactly as many units as the region's
                // troop count, and every unit's hp must be 1 to 6.
                Require(s.tacticalArmies != null && s.tacticalArmies.Length == 43, "Taktik ordu kaydı eksik.");
                foreach (var r in Map.regions)
                {
                    var army = s.tacticalArmies[r.id];
                    Require(army != null && army.units != null, "Bölge taktik ordusu eksik.");
                    Require(army.units.Count == s.troops[r.id], "Bölge taktik birlik sayısı ile asker sayısı uyuşmuyor.");
                    foreach (var unit in army.units)
                    {
                        Require(unit != null && unit.currentHp >= 1 && unit.currentHp <= 6, "Taktik birlik canı geçersiz.");
                    }
                }
                // A pending engagement is checked only when it has an id and a source region and
                // is not yet confirmed. Both sides must still own their regions. Each wave must
                // hold 1 to 6 unique units found in the recorded armies, and the live lists must
                // match the waves entry by entry.
                if (s.activeEngagement != null && !string.IsNullOrEmpty(s.activeEngagement.engagementId) && s.activeEngagement.sourceRegion > 0 && !s.activeEngagement.isConfirmed)
                {
                    var e = s.activeEngagement;
                    Require(e.sourceRegion >= 1 && e.sourceRegion <= 42, "Aktif çatışma kaynak bölgesi geçersiz.");
                    Require(e.targetRegion >= 1 && e.targetRegion <= 42, "Aktif çatışma hedef bölgesi geçersiz.");
                    Require(e.sourceRegion != e.targetRegion, "Aktif çatışma kaynak ve hedef bölgeleri aynı olamaz.");
                    Require(s.owners[e.sourceRegion] == e.attackerPlayer, "Aktif çatışma saldıran oyuncu bölge sahibi değil.");
                    Require(s.owners[e.targetRegion] == e.defenderPlayer, "Aktif çatışma savunan oyuncu bölge sahibi değil.");
                    Require(e.attackerPlayer != e.defenderPlayer, "Aktif çatışma tarafları aynı oyuncu olamaz.");
                    Require(e.attackingWave != null && e.attackingWave.Count >= 1 && e.attackingWave.Count <= 6, "Aktif çatışma saldıran dalga sayısı geçersiz.");
                    Require(e.defendingWave != null && e.defendingWave.Count >= 1 && e.defendingWave.Count <= 6, "Aktif çatışma savunan dalga sayısı geçersiz.");
                    Require(e.attackingWave.Select(u => u.id).Distinct().Count() == e.attackingWave.Count, "Aktif çatışma saldıran dalga birim kimlikleri benzersiz olmalıdır.");
                    Require(e.defendingWave.Select(u => u.id).Distinct().Count() == e.defendingWave.Count, "Aktif çatışma savunan dalga birim kimlikleri benzersiz olmalıdır.");
                    // Pending-wave units must still occupy their recorded territories with
                    // their recorded type.
                    var sourceArmy = s.tacticalArmies[e.sourceRegion].units;
                    foreach (var u in e.attackingWave)
                    {
                        Require(sourceArmy.Any(su => su.id == u.id && su.type == u.type), "Aktif çatışma saldıran dalga birliği kaynak orduda bulunamadı.");
                    }
                    var targetArmy = s.tacticalArmies[e.targetRegion].units;
                    foreach (var u in e.defendingWave)
                    {
                        Require(targetArmy.Any(tu => tu.id == u.id && tu.type == u.type), "Aktif çatışma savunan dalga birliği hedef orduda bulunamadı.");
                    }
                    Require(e.liveAttackerUnits != null && e.liveAttackerUnits.Count == e.attackingWave.Count,
                        "Aktif çatışma canlı saldıran listesi başlangıç dalgası ile uyuşmuyor.");
                    Require(e.liveDefenderUnits != null && e.liveDefenderUnits.Count == e.defendingWave.Count,
                        "Aktif çatışma canlı savunan listesi başlangıç dalgası ile uyuşmuyor.");
                    for (int index = 0; index < e.attackingWave.Count; index++)
                    {
                        var wave = e.attackingWave[index];
                        var live = e.liveAttackerUnits[index];
                        Require(live != null && live.id == wave.id && live.type == wave.type,
                            "Aktif çatışma canlı saldıran kimlik/tür uyuşmazlığı.");
                        Require(live.currentHp >= 0 && live.currentHp <= 6,
                            "Aktif çatışma canlı saldıran birlik canı geçersiz.");
                    }
                    for (int index = 0; index < e.defendingWave.Count; index++)
                    {
                        var wave = e.defendingWave[index];
                        var live = e.liveDefenderUnits[index];
                        Require(live != null && live.id == wave.id && live.type == wave.type,
                            "Aktif çatışma canlı savunan kimlik/tür uyuşmazlığı.");
                        Require(live.currentHp >= 0 && live.currentHp <= 6,
                            "Aktif çatışma canlı savunan birlik canı geçersiz.");
                    }
                    // The outcome must agree with who is left. If both sides have living units, it
                    // must be Ongoing and unresolved. Otherwise it must be resolved, as attacker
                    // victory, defender victory, or a draw when neither side has a living unit.
                    int aliveAttackers = e.liveAttackerUnits.Count(u => u.currentHp > 0);
                    int aliveDefenders = e.liveDefenderUnits.Count(u => u.currentHp > 0);
                    if (aliveAttackers > 0 && aliveDefenders > 0)
                    {
                        Require(e.outcome == TacticalBattleOutcome.Ongoing,
                            "Devam eden çatışma sonucu Ongoing olmalıdır.");
                        Require(e.isResolved == false,
                            "Devam eden çatışma çözümlenmiş olamaz.");
                    }
                    else
                    {
                        Require(e.isResolved == true,
                            "Biten çatışma çözümlenmiş olmalıdır.");
                        if (aliveAttackers > 0 && aliveDefenders == 0)
                            Require(e.outcome == TacticalBattleOutcome.AttackerVictory,
                                "Saldıran zaferi sonucu tutarsız.");
                        else if (aliveAttackers == 0 && aliveDefenders > 0)
                            Require(e.outcome == TacticalBattleOutcome.DefenderVictory,
                                "Savunan zaferi sonucu tutarsız.");
                        else
                            Require(e.outcome == TacticalBattleOutcome.Draw,
                                "Beraberlik sonucu tutarsız.");
                    }
                    // The round count must match the stored summaries when they are present, and
                    // the engagement must then pass the replay check.
                    Require(e.currentRound >= 0, "Aktif çatışma tur sayısı negatif olamaz.");
                    if (e.historySummaries != null)
                    {
                        Require(e.historySummaries.Count == e.currentRound,
                            "Aktif çatışma geçmiş kayıt sayısı tur sayısı ile uyuşmuyor.");
                    }
                    TacticalBattleState replayState;
                    Require(TacticalMapEngagement.ValidateReplay(e, out replayState, out string replayError),
                        "Aktif çatışma deterministik replay doğrulaması başarısız: " + replayError);
                }
            }
            // The reserve may be non-zero only in the draft, Finished must coincide with a winner,
            // and the trade count must be within range.
            Require(s.phase == Phase.Draft || s.reserve == 0, "Kayıt aşaması geçersiz."); Require((s.phase == Phase.Finished) == (s.winner >= 0), "Kayıt sonucu geçersiz."); Require(s.trades >= 0 && s.trades <= MaximumTrades, "Kart takası sınır kaydı geçersiz.");
            Require(s.history.All(x => x != null && x.Length < 1000), "Kayıt geçmişi geçersiz."); Require(s.computerLevel >= 0 && (s.version <= 6 ? s.computerLevel <= 2 : s.computerLevel <= 5), "Bilgisayar seviyesi kaydı geçersiz."); bool noAdvance = s.advanceSource == 0 && s.advanceTarget == 0; bool validAdvanceGraph = regions.ContainsKey(s.advanceSource) && regions.ContainsKey(s.advanceTarget) && s.advanceSource != s.advanceTarget;
            // A pending advance must be either 0, 0 or two distinct adjacent regions, both owned
            // by the active player, during an unfinished attack phase, with more than one troop in
            // the source. This is the same condition under which Attack records the pair.
            Require(noAdvance || (validAdvanceGraph && s.phase == Phase.Attack && s.winner < 0 && s.owners[s.advanceSource] == s.player && s.owners[s.advanceTarget] == s.player && s.troops[s.advanceSource] > 1 && Region(s.advanceSource).neighbors.Contains(s.advanceTarget)), "Fetih aktarımı kaydı geçersiz.");
            // State is replaced only after every check has passed.
            State = s;
        }
    }
}

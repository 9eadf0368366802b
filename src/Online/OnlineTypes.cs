/*
 * Declares the data exchanged in online play: plain classes of public fields marked
 * [Serializable], the form Unity's JsonUtility reads and writes. OnlineSessionStorage uses
 * JsonUtility this way for OnlineSavedSession. Several types meet through shared fields. matchId
 * runs through commands, snapshots, battle records and the saved session. battleId links the
 * battle prepare, card selection, input and event records. commandId and expectedRevision on a
 * command sit opposite lastCommandId, rejectedCommandId and revision on a snapshot. JoinAcceptData
 * and StartMatchData carry the slot index, player index and reconnect token that
 * OnlineSavedSession stores.
 */
using System;
using System.Collections.Generic;

namespace BraleMex.Online
{
    /// <summary>
    /// Kind of a move command; sent as its number, so the order is part of the wire format.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Place is sent as 0 and DiscardReserve as 9. Inserting a member before Attack, for
        /// example, would make a received 3 decode as the new member instead of Attack.
        /// </summary>
        Place,
        NextPhase,
        EndTurn,
        Attack,
        SeriesAttack,
        CaptureAdvance,
        TradeCards,
        Fortify,
        DonateAid,
        DiscardReserve
    }

    public enum OnlineConnectionStatus
    {
        Disconnected,
        Connected,
        Reconnecting
    }

    /// <summary>
    /// One human slot of the public lobby. The reconnect token is never part of it.
    /// </summary>
    [Serializable]
    public class OnlineLobbySlot
    {
        /// <summary>
        /// The slot index and player index are kept as two separate numbers. The same pair appears
        /// in ReturnToLobbyRequestData, StartMatchData, JoinAcceptData, DisconnectNoticeData and
        /// OnlineSavedSession.
        /// </summary>
        public int slotIndex;
        public int playerIndex;
        public int teamId;
        /// <summary>
        /// Starts as an empty string rather than null, so a slot built in code has a name value
        /// before one is assigned.
        /// </summary>
        public string playerName = "";
        public bool isHost;
        public bool isConnected;
        public bool isReady;
        public bool hasReservation;
        public int remainingReservationSeconds;
    }

    /// <summary>
    /// Human seats get full OnlineLobbySlot records, while bots appear only by name. Both lists
    /// start empty rather than null, and config starts null.
    /// </summary>
    [Serializable]
    public class OnlineLobbyState
    {
        public List<OnlineLobbySlot> humanSlots = new List<OnlineLobbySlot>();
        public List<string> botNames = new List<string>();
        public MatchConfig config;
    }

    /// <summary>
    /// One record shape covers every CommandType. The region, amount, card and dice fields are all
    /// present on each command.
    /// </summary>
    [Serializable]
    public class OnlineMoveCommand
    {
        public string matchId;
        public string commandId;
        public CommandType commandType;
        public int playerIndex;
        public int sourceRegion;
        public int targetRegion;
        public int amount;
        public int expectedRevision;
        /// <summary>
        /// A reference array field, so it is null until something assigns it.
        /// </summary>
        public int[] cards;
        public int attackDice;
        public float timingValue;
        /// <summary>
        /// A float cannot be null, so hasTiming is what tells a missing timingValue apart from a
        /// real reading of 0.
        /// </summary>
        public bool hasTiming;
        public float elapsedSeconds;
    }

    [Serializable]
    public class JoinRequestData
    {
        public string playerName;
        public string reconnectToken;
        public bool isMobile;
    }

    /// <summary>
    /// Carries the match id and reconnect token that OnlineSavedSession keeps, plus the same name
    /// and device flag as JoinRequestData.
    /// </summary>
    [Serializable]
    public class ReconnectRequestData
    {
        public string matchId;
        public string reconnectToken;
        public string playerName;
        public bool isMobile;
    }

    [Serializable]
    public class ReturnToLobbyRequestData
    {
        public string matchId;
        public int slotIndex;
        public int playerIndex;
    }

    /// <summary>
    /// The full state as one seat may see it: only myCards carries card values.
    /// </summary>
    [Serializable]
    public class OnlineStateSnapshot
    {
        public string matchId;
        public int revision;
        public string lastCommandId;
        public string rejectedCommandId;
        public int turn;
        public int player;
        public int phase;
        public int winner;
        public int reserve;
        public bool fortified;
        public int advanceSource;
        public int advanceTarget;
        public int playerCount;
        public bool isTeamMode;
        public int saveVersion;
        public string[] playerNames;
        public int[] playerTeams;
        public bool[] playerIsBot;
        public bool[] playerIsBotTakeover;
        public int[] playerBotLevels;
        public string teamAName;
        public string teamBName;
        public int[] playerColors;
        public int maxConquestsPerTurn;
        public int maxArmyPerTerritory;
        public int[] conquestCountThisTurn;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public int draftTotalGranted;
        public int draftAidUsed;
        public int[] owners;
        public int[] troops;
        public int[] myCards;
        public int[] cardCounts;
        public bool[] eliminated;
        public string[] history;
        public string latestHistory;
        public int[] combatCardFocusStocks;
        public int[] combatCardPrecisionStocks;
        public bool isCombatCardPrototypeMatch;
        public OnlineBattlePrepareData activeBattlePrepare;
        public OnlineBattleEventData battleEvent;
    }

    /// <summary>
    /// Repeats the per-player arrays and rule flags that initialSnapshot also carries. It adds a
    /// slot index, a player index and a reconnect token, which the snapshot does not hold.
    /// </summary>
    [Serializable]
    public class StartMatchData
    {
        public string matchId;
        public int botDifficulty;
        public string[] playerNames;
        public int[] playerTeams;
        public bool[] playerIsBot;
        public bool[] playerIsBotTakeover;
        public int[] playerBotLevels;
        public int saveVersion;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public bool isCombatCardPrototype;
        public OnlineStateSnapshot initialSnapshot;
        public int slotIndex;
        public int playerIndex;
        public string reconnectToken;
    }

    /// <summary>
    /// Timing parameters come in three sets: one for the attacker, one for the defender, and
    /// timingFrequency, zoneMultiplier and timingInitialPhase, which name neither side.
    /// </summary>
    [Serializable]
    public class OnlineBattlePrepareData
    {
        public string matchId;
        public string battleId;
        public int source;
        public int target;
        public int attacker;
        public int defender;
        public int sourceTroops;
        public int targetTroops;
        public int requestedAttackDice;
        public int requestedDefenseDice;
        public bool attackerCommitted;
        public bool defenderCommitted;
        public float timeoutSeconds;
        public float hostElapsedSeconds;
        public bool attackerIsMobile;
        public bool defenderIsMobile;
        /// <summary>
        /// Cards are typed CombatCardType here and in the selection response.
        /// OnlineBattleEventData, BattleInputData and SelectCombatCardRequestData carry them as
        /// int.
        /// </summary>
        public CombatCardType attackerCard;
        public CombatCardType defenderCard;
        public float attackerFrequency;
        public float attackerZoneMultiplier;
        public float attackerInitialPhase;
        public float defenderFrequency;
        public float defenderZoneMultiplier;
        public float defenderInitialPhase;
        public float timingFrequency;
        public float zoneMultiplier;
        public float timingInitialPhase;
        /// <summary>
        /// The snapshot keeps the same two stocks as the arrays combatCardFocusStocks and
        /// combatCardPrecisionStocks. Here they are split into one attacker value and one defender
        /// value per stock.
        /// </summary>
        public int attackerFocusStock;
        public int attackerPrecisionStock;
        public int defenderFocusStock;
        public int defenderPrecisionStock;
        public bool isCombatCardPrototypeMatch;
    }

    /// <summary>
    /// The three new values have the same kinds as the per-side frequency, zone multiplier and
    /// initial phase of OnlineBattlePrepareData. isAttacker tells which side's set they go with.
    /// </summary>
    [Serializable]
    public class OnlineSelectCombatCardResponseData
    {
        public string battleId;
        public int playerIndex;
        public CombatCardType cardType;
        public bool isAttacker;
        public float newFrequency;
        public float newZoneMultiplier;
        public float newInitialPhase;
        public int remainingFocusStock;
        public int remainingPrecisionStock;
    }

    /// <summary>
    /// Dice come in three int-array sets per side: attackDice and defenseDice, the base sets, and
    /// the skill sets. Troop results are given both as losses and as after-battle counts for source
    /// and target.
    /// </summary>
    [Serializable]
    public class OnlineBattleEventData
    {
        public string matchId;
        public string battleId;
        public int source;
        public int target;
        public int attacker;
        public int defender;
        public int[] attackDice;
        public int[] defenseDice;
        public int[] baseAttackDice;
        public int[] baseDefenseDice;
        public int[] skillAttackDice;
        public int[] skillDefenseDice;
        public bool attackSkillApplied;
        public bool defenseSkillApplied;
        public int attackSkillBonusIndex;
        public int defenseSkillBonusIndex;
        public int lostAttack;
        public int lostDefense;
        public int moved;
        public int sourceAfter;
        public int targetAfter;
        public bool captured;
        public int attackBonusEarned;
        public int defenseBonusEarned;
        public int attackBonusApplied;
        public int defenseBonusApplied;
        public int attackerCard;
        public int defenderCard;
        public int attackBoostedDieRaw;
        public int attackBoostedDieFinal;
        public int defenseBoostedDieRaw;
        public int defenseBoostedDieFinal;
        public bool attackBonusAlteredOutcome;
        public bool attackBonusUncompared;
    }

    /// <summary>
    /// A player dropped (timeoutSeconds counts down), a bot took the seat over, or the player came back.
    /// </summary>
    [Serializable]
    public class DisconnectNoticeData
    {
        public string playerName;
        public bool isBotTakeover;
        public float timeoutSeconds;
        public int slotIndex;
        public int playerIndex;
        public bool reconnected;
    }

    /// <summary>
    /// Stored reconnect credentials; disconnectUnixTime 0 means no disconnect was recorded.
    /// </summary>
    [Serializable]
    public class OnlineSavedSession
    {
        public string matchId;
        public string roomCode;
        public string playerName;
        public int slotIndex;
        public int playerIndex;
        public string reconnectToken;
        public bool isRelay;
        public string hostIp;
        public ushort hostPort;
        /// <summary>
        /// OnlineSessionStorage measures the reconnect window from this value when
        /// disconnectUnixTime is 0.
        /// </summary>
        public long lastActiveUnixTime;
        public long disconnectUnixTime;
    }

    // Wire-only messages.

    [Serializable]
    public class JoinAcceptData
    {
        /// <summary>
        /// All five fields have same-named counterparts in OnlineSavedSession. An accept therefore
        /// carries what a saved session needs apart from the player name, connection details and
        /// timestamps.
        /// </summary>
        public int slotIndex;
        public int playerIndex;
        public string reconnectToken;
        public string matchId;
        public string roomCode;
    }

    [Serializable]
    public class RequestRefusedData
    {
        public string reason;
        public bool isReconnect;
    }

    [Serializable]
    public class SlotColorRequestData
    {
        /// <summary>
        /// Slots are named by id here and by targetSlotId in SwitchSlotRequestData, while the other
        /// types use slotIndex.
        /// </summary>
        public int slotId;
        public int colorIndex;
    }

    [Serializable]
    public class SwitchSlotRequestData
    {
        public int targetSlotId;
    }

    [Serializable]
    public class BattleInputData
    {
        public string battleId;
        public bool isAttacker;
        public int dice;
        public float timingValue;
        /// <summary>
        /// As in OnlineMoveCommand, hasTiming marks whether timingValue holds a real reading,
        /// because a float field always has some value, even 0.
        /// </summary>
        public bool hasTiming;
        public float elapsedSeconds;
        public int cardUsed;
    }

    [Serializable]
    public class SelectCombatCardRequestData
    {
        public string battleId;
        public int cardType;
    }

    [Serializable]
    public class ReturnedToLobbyData
    {
        /// <summary>
        /// Nests a whole OnlineLobbyState, so the returned lobby arrives with its human slots, bot
        /// names and config in one message.
        /// </summary>
        public string matchId;
        public OnlineLobbyState lobby;
    }

    [Serializable]
    public class SessionEndedData
    {
        public string reason;
    }

    /// <summary>
    /// Payload of the ready and leave notices, which carry nothing.
    /// </summary>
    [Serializable]
    public class EmptyMessageData
    {
    }
}

/*
 * Simulates a front-line battle between two rosters of unit types, one round at a time.
 * TacticalBattleEngine.InitializeBattle validates both rosters and builds a TacticalBattleState
 * that holds untouched snapshots and working copies. StepRound then pits each side's first living
 * unit against the other's, applies both hits at once, appends a TacticalRoundLog and recomputes
 * the outcome. SimulateAll repeats this until there is a result or a round cap is reached. Under
 * rules version 2, a seeded 64-bit linear congruential generator adds a -1, 0 or +1 luck
 * adjustment to each hit, so the same seed and rosters give the same rolls.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace BraleMex.TacticalBattle
{
    /// <summary>
    /// Deterministic random source: the same seed always yields the same sequence, and StepCount
    /// records how many values have been drawn so the exact position can be reproduced.
    /// </summary>
    public class TacticalCombatRng
    {
        public const string AlgorithmName = "LCG64_v1";
        private const ulong Multiplier = 6364136223846793005UL;
        private const ulong Increment = 1442695040888963407UL;
        public ulong InitialSeed { get; }
        public ulong CurrentState { get { return state; } }
        public int StepCount { get; private set; }
        /// <summary>
        /// Full 64-bit generator state, advanced only by StepInternal.
        /// </summary>
        private ulong state;
        public TacticalCombatRng(ulong seed, int initialStepCount = 0)
        {
            // A zero seed is replaced by a fixed nonzero constant, so seed 0 (the default
            // everywhere else in this file) still gives a usable, repeatable sequence.
            InitialSeed = seed != 0 ? seed : 0x853C49E6748FEA9BUL;
            state = InitialSeed;
            StepCount = 0;
            // Fast-forwards by replaying steps from the seed; StepCount is reset first so that
            // after the loop it equals initialStepCount, and the cost grows linearly with that
            // count.
            for (int i = 0; i < initialStepCount; i++) StepInternal();
        }
        private uint StepInternal()
        { state = state * Multiplier + Increment; StepCount++; return (uint)(state >> 32); }
        /// <summary>
        /// Reduces the 32-bit output to 0..99 by remainder, consuming exactly one step per call.
        /// </summary>
        public int NextRoll0To99() { return (int)(StepInternal() % 100u); }
        /// <summary>
        /// Maps a roll to a luck adjustment: 0-9 gives -1, 90-99 gives +1 and 10-89 gives 0, so ten
        /// of the hundred values sit at each extreme. For example, roll 7 gives -1, 95 gives +1 and
        /// 50 gives 0. Values outside 0-99 throw.
        /// </summary>
        public static int RollToLuckAdjustment(int roll)
        {
            if (roll < 0 || roll > 99) throw new ArgumentOutOfRangeException("roll", "Çekiliş değeri [0, 99] aralığında olmalıdır.");
            if (roll < 10) return -1;
            if (roll >= 90) return 1;
            return 0;
        }
        /// <summary>
        /// Rebuilds a generator at the same position by reseeding and replaying StepCount steps, so
        /// the copy and the original produce identical future rolls.
        /// </summary>
        public TacticalCombatRng Clone() { return new TacticalCombatRng(InitialSeed, StepCount); }
    }

    /// <summary>
    /// Immutable stat block for one unit type, shared by every instance of that type through the
    /// engine's table.
    /// </summary>
    public class TacticalUnitDefinition
    {
        public TacticalUnitType Type { get; }
        public string Name { get; }
        public string Role { get; }
        public int Attack { get; }
        public int Defense { get; }
        public int MaxHp { get; }
        public int Cost { get; }
        /// <summary>
        /// The single opposing type this unit gets a bonus against; in the engine's table these
        /// targets form a cycle: Taarruz beats Topcu, Topcu beats Muhafiz, Muhafiz beats Taarruz.
        /// </summary>
        public TacticalUnitType AdvantageAgainst { get; }

        public TacticalUnitDefinition(TacticalUnitType type, string name, string role, int attack, int defense, int maxHp, int cost, TacticalUnitType advantageAgainst)
        {
            Type = type;
            Name = name;
            Role = role;
            Attack = attack;
            Defense = defense;
            MaxHp = maxHp;
            Cost = cost;
            AdvantageAgainst = advantageAgainst;
        }

        public bool HasAdvantageAgainst(TacticalUnitType opposingType)
        {
            return AdvantageAgainst == opposingType;
        }

        /// <summary>
        /// Uses Attack when attacking and Defense when defending, then adds a flat 2 if this type
        /// is advantaged against the opponent, and reports that through hasAdvantage. Example:
        /// Muhafiz defending against Taarruz gives 4 + 2 = 6, while Taarruz attacking Muhafiz stays
        /// at 4.
        /// </summary>
        public int CalculateEffectivePower(bool isAttacking, TacticalUnitType opposingType, out bool hasAdvantage)
        {
            int basePower = isAttacking ? this.Attack : this.Defense;
            hasAdvantage = HasAdvantageAgainst(opposingType);
            if (hasAdvantage)
            {
                return basePower + 2;
            }
            return basePower;
        }
    }

    /// <summary>
    /// Per-battle unit: only CurrentHp changes, and its stats come from the shared definition for
    /// its type.
    /// </summary>
    public class TacticalUnitInstance
    {
        public string Id { get; }
        public TacticalUnitType Type { get; }
        public int CurrentHp { get; set; }

        /// <summary>
        /// Looked up on every access; a type missing from the engine's table makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public TacticalUnitDefinition Definition => TacticalBattleEngine.GetDefinition(Type);
        /// <summary>
        /// StepRound floors HP at zero, so zero means the unit has fallen.
        /// </summary>
        public bool IsAlive => CurrentHp > 0;

        public TacticalUnitInstance(TacticalUnitType type, string id = null, int? hp = null)
        {
            Type = type;
            // The default id is the first 8 hex characters of a new Guid; Clone passes the id
            // through, so a copy keeps it.
            Id = id ?? Guid.NewGuid().ToString("N").Substring(0, 8);
            // Only a null hp falls back to full health; an explicit 0 creates a unit that has
            // already fallen.
            CurrentHp = hp ?? Definition.MaxHp;
        }

        public TacticalUnitInstance Clone()
        {
            return new TacticalUnitInstance(Type, Id, CurrentHp);
        }
    }

    /// <summary>
    /// Ordered list of units in which order is battle order: the first living unit fights, and the
    /// next one steps up when it falls.
    /// </summary>
    public class TacticalRoster
    {
        public const int MinUnits = 1;
        public const int MaxUnits = 6;
        public const int MaxBudget = 18;
        /// <summary>
        /// Flat cost used by CanAddUnit; every unit in the engine's table also costs 3, so the
        /// budget of 18 allows the same six units as MaxUnits.
        /// </summary>
        public const int UnitCost = 3;

        private readonly List<TacticalUnitInstance> units = new List<TacticalUnitInstance>();
        public IReadOnlyList<TacticalUnitInstance> Units => units;

        public int UnitCount => units.Count;
        public int LivingCount => units.Count(u => u.IsAlive);
        /// <summary>
        /// Sums the per-type cost from the definitions rather than using UnitCost.
        /// </summary>
        public int TotalCost => units.Sum(u => u.Definition.Cost);
        /// <summary>
        /// Fallen units stay in the list and are skipped here; null means no unit is left standing.
        /// </summary>
        public TacticalUnitInstance FrontUnit => units.FirstOrDefault(u => u.IsAlive);

        public TacticalRoster() { }

        /// <summary>
        /// Types beyond the count or budget cap are dropped without an error, because AddUnit
        /// returns false instead of throwing.
        /// </summary>
        public TacticalRoster(IEnumerable<TacticalUnitType> unitTypes)
        {
            foreach (var type in unitTypes)
            {
                AddUnit(type);
            }
        }

        /// <summary>
        /// Returns the message for the first broken rule, or null when the roster passes;
        /// InitializeBattle turns a non-null message into an exception.
        /// </summary>
        public string Validate()
        {
            if (units.Count < MinUnits)
                return $"Kadro boş olamaz (en az {MinUnits} birlik gerekli).";
            if (units.Count > MaxUnits)
                return $"Kadro en fazla {MaxUnits} birlik alabilir.";
            if (TotalCost > MaxBudget)
                return $"Kadro bütçesi aşıldı ({TotalCost}/{MaxBudget}).";
            return null;
        }

        public bool CanAddUnit()
        {
            if (units.Count >= MaxUnits) return false;
            // Checks the total that one more unit would reach: with 5 units TotalCost is 15, and
            // 15 + 3 = 18 passes; with 6 units the count check already fails.
            if (TotalCost + UnitCost > MaxBudget) return false;
            return true;
        }

        public bool AddUnit(TacticalUnitType type)
        {
            if (!CanAddUnit()) return false;
            units.Add(new TacticalUnitInstance(type));
            return true;
        }

        public bool RemoveUnitAt(int index)
        {
            if (index >= 0 && index < units.Count)
            {
                units.RemoveAt(index);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removing first shifts later items left, so toIndex is the unit's final position: moving
        /// index 0 to 2 in [A, B, C] gives [B, C] and then [B, C, A].
        /// </summary>
        public bool MoveUnit(int fromIndex, int toIndex)
        {
            if (fromIndex >= 0 && fromIndex < units.Count && toIndex >= 0 && toIndex < units.Count && fromIndex != toIndex)
            {
                var temp = units[fromIndex];
                units.RemoveAt(fromIndex);
                units.Insert(toIndex, temp);
                return true;
            }
            return false;
        }

        public void Clear()
        {
            units.Clear();
        }

        /// <summary>
        /// Deep copy: each unit is cloned, so HP changes during battle never reach the source
        /// roster; units are added to clone.units directly, skipping AddUnit's caps.
        /// </summary>
        public TacticalRoster Clone()
        {
            var clone = new TacticalRoster();
            foreach (var u in units)
            {
                clone.units.Add(u.Clone());
            }
            return clone;
        }
    }

    /// <summary>
    /// Record of one round: both front units' HP before and after, their base and effective power,
    /// rolls, luck and damage, plus a readable explanation.
    /// </summary>
    public class TacticalRoundLog
    {
        public int RoundNumber { get; set; }

        public string AttackerUnitId { get; set; }
        public TacticalUnitType AttackerType { get; set; }
        public string AttackerName { get; set; }
        public int AttackerHpBefore { get; set; }
        public int AttackerHpAfter { get; set; }
        public int AttackerBasePower { get; set; }
        public bool AttackerHasAdvantage { get; set; }
        public int AttackerEffectivePower { get; set; } // TurnPower
        public int AttackerRoll { get; set; } = -1; // -1 if V1_Deterministic, [0, 99] if V2_BoundedLuck
        public int AttackerLuckAdjustment { get; set; } // -1, 0, or 1 if V2_BoundedLuck
        public int AttackerDamageDealt { get; set; }

        public string DefenderUnitId { get; set; }
        public TacticalUnitType DefenderType { get; set; }
        public string DefenderName { get; set; }
        public int DefenderHpBefore { get; set; }
        public int DefenderHpAfter { get; set; }
        public int DefenderBasePower { get; set; }
        public bool DefenderHasAdvantage { get; set; }
        public int DefenderEffectivePower { get; set; } // TurnPower
        public int DefenderRoll { get; set; } = -1; // -1 if V1_Deterministic, [0, 99] if V2_BoundedLuck
        public int DefenderLuckAdjustment { get; set; } // -1, 0, or 1 if V2_BoundedLuck
        public int DefenderDamageDealt { get; set; }

        public string Explanation { get; set; }
    }

    /// <summary>
    /// Holds a battle's rosters, outcome, round history and rules version; StepRound changes it in
    /// place.
    /// </summary>
    public class TacticalBattleState
    {
        /// <summary>
        /// Snapshots taken at creation that the engine never changes, so the starting line-up is
        /// still available after the battle.
        /// </summary>
        public TacticalRoster InitialAttacker { get; }
        public TacticalRoster InitialDefender { get; }
        public TacticalRoster Attacker { get; }
        public TacticalRoster Defender { get; }
        public TacticalBattleOutcome Outcome { get; set; } = TacticalBattleOutcome.Ongoing;

        /// <summary>
        /// Derived from History, so each logged round counts once and the next round number is this
        /// value plus one.
        /// </summary>
        public int RoundCount => History.Count;
        public List<TacticalRoundLog> History { get; } = new List<TacticalRoundLog>();
        public int CombatRulesVersion { get; set; } = TacticalBattleEngine.RulesVersion_V1_Deterministic;
        /// <summary>
        /// Set only for rules version 2; StepRound creates one with seed 0 if it is still null when
        /// luck is needed.
        /// </summary>
        public TacticalCombatRng Rng { get; set; }

        public TacticalBattleState(TacticalRoster attacker, TacticalRoster defender, int combatRulesVersion = TacticalBattleEngine.RulesVersion_V1_Deterministic, ulong seed = 0)
        {
            // Two separate clones: the Initial copies keep starting HP while Attacker and Defender
            // take damage, and the caller's rosters are left as they were.
            InitialAttacker = attacker.Clone();
            InitialDefender = defender.Clone();
            Attacker = attacker.Clone();
            Defender = defender.Clone();
            CombatRulesVersion = combatRulesVersion;
            if (combatRulesVersion == TacticalBattleEngine.RulesVersion_V2_BoundedLuck)
            {
                Rng = new TacticalCombatRng(seed);
            }
        }
    }

    public static class TacticalBattleEngine
    {
        public const int RulesVersion_V1_Deterministic = 1;
        public const int RulesVersion_V2_BoundedLuck = 2;
        public const int DefaultRulesVersion = RulesVersion_V2_BoundedLuck;

        /// <summary>
        /// Every type costs 3 and has 6 HP; the types differ only in attack, defense and advantage
        /// target.
        /// </summary>
        private static readonly Dictionary<TacticalUnitType, TacticalUnitDefinition> Definitions = new Dictionary<TacticalUnitType, TacticalUnitDefinition>
        {
            { TacticalUnitType.Taarruz, new TacticalUnitDefinition(TacticalUnitType.Taarruz, "Taarruz", "Hücum ve topçu avlama", 4, 2, 6, 3, TacticalUnitType.Topcu) },
            { TacticalUnitType.Muhafiz, new TacticalUnitDefinition(TacticalUnitType.Muhafiz, "Muhafız", "Savunma ve taarruzu durdurma", 2, 4, 6, 3, TacticalUnitType.Taarruz) },
            { TacticalUnitType.Topcu, new TacticalUnitDefinition(TacticalUnitType.Topcu, "Topçu", "Muhafız savunmasını kırma", 4, 1, 6, 3, TacticalUnitType.Muhafiz) }
        };

        public static TacticalUnitDefinition GetDefinition(TacticalUnitType type)
        {
            return Definitions[type];
        }

        /// <summary>
        /// The attacker is checked first, so when both rosters are invalid only the attacker's
        /// message is reported. Any rules version other than 2 gets no generator and plays
        /// deterministically.
        /// </summary>
        public static TacticalBattleState InitializeBattle(TacticalRoster attacker, TacticalRoster defender, int combatRulesVersion = RulesVersion_V1_Deterministic, ulong seed = 0)
        {
            var attackValidation = attacker.Validate();
            if (attackValidation != null) throw new ArgumentException("Saldıran kadrosu geçersiz: " + attackValidation);

            var defendValidation = defender.Validate();
            if (defendValidation != null) throw new ArgumentException("Savunan kadrosu geçersiz: " + defendValidation);

            return new TacticalBattleState(attacker, defender, combatRulesVersion, seed);
        }

        /// <summary>
        /// Plays one round in which the two front units strike at the same time, each with its
        /// pre-round stats, so both can fall together. It returns false without logging when the
        /// battle is decided or a side has no living front. Example with the TaarruzVsMuhafiz
        /// preset under version 1: Taarruz hits for 4 and Muhafiz for 4 + 2 = 6, so the attacker
        /// goes from 6 to 0 HP and the defender from 6 to 2, giving DefenderVictory.
        /// </summary>
        public static bool StepRound(TacticalBattleState state, out TacticalRoundLog log)
        {
            log = null;
            if (state.Outcome != TacticalBattleOutcome.Ongoing) return false;

            var attackerFront = state.Attacker.FrontUnit;
            var defenderFront = state.Defender.FrontUnit;

            // Happens, for instance, when a roster holds only fallen units; the outcome is settled
            // instead of playing a round.
            if (attackerFront == null || defenderFront == null)
            {
                UpdateOutcome(state);
                return false;
            }

            var attackerDef = attackerFront.Definition;
            var defenderDef = defenderFront.Definition;

            bool attackerHasAdvantage;
            int attackerTurnPower = attackerDef.CalculateEffectivePower(true, defenderFront.Type, out attackerHasAdvantage);

            bool defenderHasAdvantage;
            // The defender uses its Defense stat and its own advantage against the attacker's
            // type; each side's advantage is checked independently.
            int defenderTurnPower = defenderDef.CalculateEffectivePower(false, attackerFront.Type, out defenderHasAdvantage);

            // Hasar hesaplama
            int attackerDamageDealt = attackerTurnPower;
            // Under version 1, damage equals turn power; the version 2 branch below replaces both
            // values.
            int defenderDamageDealt = defenderTurnPower;

            int prevAttHp = attackerFront.CurrentHp;
            int prevDefHp = defenderFront.CurrentHp;

            // These are the values logged when no luck is rolled.
            int attackerRoll = -1;
            int attackerLuckAdjustment = 0;
            int defenderRoll = -1;
            int defenderLuckAdjustment = 0;

            if (state.CombatRulesVersion == RulesVersion_V2_BoundedLuck)
            {
                // Seed 0 becomes the generator's fixed fallback seed, so this path is still
                // repeatable.
                if (state.Rng == null) state.Rng = new TacticalCombatRng(0); // Default fallback

                // Two draws per round, attacker first; changing this order or count shifts every
                // later roll for a given seed.
                attackerRoll = state.Rng.NextRoll0To99();
                attackerLuckAdjustment = TacticalCombatRng.RollToLuckAdjustment(attackerRoll);
                defenderRoll = state.Rng.NextRoll0To99();
                defenderLuckAdjustment = TacticalCombatRng.RollToLuckAdjustment(defenderRoll);

                // Clamped at zero: a Topcu defending with Defense 1 and a -1 roll deals 0. Attack
                // values are at least 2, so the attacker always deals at least 1.
                attackerDamageDealt = Math.Max(0, attackerTurnPower + attackerLuckAdjustment);
                defenderDamageDealt = Math.Max(0, defenderTurnPower + defenderLuckAdjustment);
            }

            // HP floors at zero so that IsAlive and the fallen checks below see exactly 0.
            int newAttHp = Math.Max(0, prevAttHp - defenderDamageDealt);
            int newDefHp = Math.Max(0, prevDefHp - attackerDamageDealt);

            attackerFront.CurrentHp = newAttHp;
            defenderFront.CurrentHp = newDefHp;

            // Computed before this round's log is added to History, so the first round is numbered
            // 1.
            int roundNumber = state.RoundCount + 1;
            string attackerAdvText = attackerHasAdvantage ? " +2 üstünlük" : "";
            string defenderAdvText = defenderHasAdvantage ? " +2 üstünlük" : "";

            string explanation;
            if (state.CombatRulesVersion == RulesVersion_V2_BoundedLuck)
            {
                string attLuckText = attackerLuckAdjustment > 0 ? " +1 etkili vuruş" : (attackerLuckAdjustment < 0 ? " −1 zayıf vuruş" : "");
                string defLuckText = defenderLuckAdjustment > 0 ? " +1 etkili vuruş" : (defenderLuckAdjustment < 0 ? " −1 zayıf vuruş" : "");

                // Version 2 text shows the base stat, names each bonus and ends with the final
                // damage.
                string attackerText = $"{attackerDef.Attack} güç{attackerAdvText}{attLuckText} = {attackerDamageDealt} hasar";
                string defenderText = $"{defenderDef.Defense} güç{defenderAdvText}{defLuckText} = {defenderDamageDealt} hasar";

                explanation = $"Tur {roundNumber}: Saldıran {attackerDef.Name} ({attackerText}) vurdu. " +
                              $"Savunan {defenderDef.Name} ({defenderText}) vurdu. " +
                              $"Kalan canlar -> Saldıran: {newAttHp}/{attackerDef.MaxHp}, Savunan: {newDefHp}/{defenderDef.MaxHp}.";
            }
            else
            {
                string attackerAdvTextV1 = attackerHasAdvantage ? " (+2 tür üstünlüğü)" : "";
                string defenderAdvTextV1 = defenderHasAdvantage ? " (+2 tür üstünlüğü)" : "";
                // Version 1 text shows the turn power, which already includes the advantage bonus.
                explanation = $"Tur {roundNumber}: Saldıran {attackerDef.Name} ({attackerTurnPower} güç{attackerAdvTextV1}) {attackerDamageDealt} hasar verdi. " +
                              $"Savunan {defenderDef.Name} ({defenderTurnPower} güç{defenderAdvTextV1}) {defenderDamageDealt} hasar verdi. " +
                              $"Kalan canlar -> Saldıran: {newAttHp}/{attackerDef.MaxHp}, Savunan: {newDefHp}/{defenderDef.MaxHp}.";
            }

            // These messages cover only the two front units; whether the whole battle ends is
            // decided by UpdateOutcome.
            if (newAttHp == 0 && newDefHp == 0)
            {
                explanation += " İki ön birlik de eşzamanlı düştü!";
            }
            else if (newAttHp == 0)
            {
                explanation += $" Saldıran {attackerDef.Name} düştü!";
            }
            else if (newDefHp == 0)
            {
                explanation += $" Savunan {defenderDef.Name} düştü!";
            }

            // Base power is the raw stat, effective power adds the advantage bonus, and damage
            // adds luck on top of that.
            log = new TacticalRoundLog
            {
                RoundNumber = roundNumber,
                AttackerUnitId = attackerFront.Id,
                AttackerType = attackerFront.Type,
                AttackerName = attackerDef.Name,
                AttackerHpBefore = prevAttHp,
                AttackerHpAfter = newAttHp,
                AttackerBasePower = attackerDef.Attack,
                AttackerHasAdvantage = attackerHasAdvantage,
                AttackerEffectivePower = attackerTurnPower,
                AttackerRoll = attackerRoll,
                AttackerLuckAdjustment = attackerLuckAdjustment,
                AttackerDamageDealt = attackerDamageDealt,

                DefenderUnitId = defenderFront.Id,
                DefenderType = defenderFront.Type,
                DefenderName = defenderDef.Name,
                DefenderHpBefore = prevDefHp,
                DefenderHpAfter = newDefHp,
                DefenderBasePower = defenderDef.Defense,
                DefenderHasAdvantage = defenderHasAdvantage,
                DefenderEffectivePower = defenderTurnPower,
                DefenderRoll = defenderRoll,
                DefenderLuckAdjustment = defenderLuckAdjustment,
                DefenderDamageDealt = defenderDamageDealt,

                Explanation = explanation
            };

            state.History.Add(log);
            // Runs after the log is stored; a round that brings down both sides' last living units
            // yields Draw.
            UpdateOutcome(state);

            return true;
        }

        /// <summary>
        /// Counts living units across whole rosters, not only the front units, so a fallen front
        /// with reserves left keeps the battle Ongoing.
        /// </summary>
        private static void UpdateOutcome(TacticalBattleState state)
        {
            bool attackerAlive = state.Attacker.LivingCount > 0;
            bool defenderAlive = state.Defender.LivingCount > 0;

            if (!attackerAlive && !defenderAlive)
                state.Outcome = TacticalBattleOutcome.Draw;
            else if (!attackerAlive)
                state.Outcome = TacticalBattleOutcome.DefenderVictory;
            else if (!defenderAlive)
                state.Outcome = TacticalBattleOutcome.AttackerVictory;
            else
                state.Outcome = TacticalBattleOutcome.Ongoing;
        }

        /// <summary>
        /// Repeats StepRound until there is a result or maxRounds rounds have run, leaving Outcome
        /// at Ongoing if the cap is hit. With the engine's definitions the attacker deals at least
        /// 1 damage per round and a full-health roster holds at most 36 HP, so such a battle ends
        /// within 36 rounds.
        /// </summary>
        public static TacticalBattleState SimulateAll(TacticalRoster attacker, TacticalRoster defender, int maxRounds = 100, int combatRulesVersion = RulesVersion_V1_Deterministic, ulong seed = 0)
        {
            var state = InitializeBattle(attacker, defender, combatRulesVersion, seed);
            int count = 0;
            while (state.Outcome == TacticalBattleOutcome.Ongoing && count < maxRounds)
            {
                count++;
                TacticalRoundLog log;
                // The return value is ignored; the loop reads Outcome instead, which StepRound
                // updates whenever it declines to play a round.
                StepRound(state, out log);
            }
            return state;
        }

        /// <summary>
        /// Ready-made roster pairs; in each one-on-one preset, exactly one side holds the type
        /// advantage.
        /// </summary>
        public static class Presets
        {
            public static (TacticalRoster Attacker, TacticalRoster Defender) TaarruzVsMuhafiz()
            {
                return (new TacticalRoster(new[] { TacticalUnitType.Taarruz }), new TacticalRoster(new[] { TacticalUnitType.Muhafiz }));
            }

            public static (TacticalRoster Attacker, TacticalRoster Defender) TopcuVsMuhafiz()
            {
                return (new TacticalRoster(new[] { TacticalUnitType.Topcu }), new TacticalRoster(new[] { TacticalUnitType.Muhafiz }));
            }

            public static (TacticalRoster Attacker, TacticalRoster Defender) MuhafizVsTaarruz()
            {
                return (new TacticalRoster(new[] { TacticalUnitType.Muhafiz }), new TacticalRoster(new[] { TacticalUnitType.Taarruz }));
            }

            public static (TacticalRoster Attacker, TacticalRoster Defender) TaarruzVsTopcu()
            {
                return (new TacticalRoster(new[] { TacticalUnitType.Taarruz }), new TacticalRoster(new[] { TacticalUnitType.Topcu }));
            }

            public static (TacticalRoster Attacker, TacticalRoster Defender) PureTaarruzVsPureMuhafiz()
            {
                // Six units at cost 3 fill both MaxUnits and the budget of 18 exactly.
                return (new TacticalRoster(Enumerable.Repeat(TacticalUnitType.Taarruz, 6)), new TacticalRoster(Enumerable.Repeat(TacticalUnitType.Muhafiz, 6)));
            }

            public static (TacticalRoster Attacker, TacticalRoster Defender) BalancedMixed()
            {
                // Each side repeats a three-type cycle, offset so that the defender's Muhafiz
                // meets the attacker's Taarruz first.
                var att = new TacticalRoster(new[] {
                    TacticalUnitType.Taarruz, TacticalUnitType.Muhafiz, TacticalUnitType.Topcu,
                    TacticalUnitType.Taarruz, TacticalUnitType.Muhafiz, TacticalUnitType.Topcu
                });
                var def = new TacticalRoster(new[] {
                    TacticalUnitType.Muhafiz, TacticalUnitType.Topcu, TacticalUnitType.Taarruz,
                    TacticalUnitType.Muhafiz, TacticalUnitType.Topcu, TacticalUnitType.Taarruz
                });
                return (att, def);
            }
        }
    }
}

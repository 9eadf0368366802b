namespace BraleMex.TacticalBattle
{
    /// <summary>
    /// Ongoing must stay 0: TacticalMapEngagement.outcome is serialized.
    /// </summary>
    public enum TacticalBattleOutcome
    {
        Ongoing = 0,
        AttackerVictory,
        DefenderVictory,
        Draw
    }
}

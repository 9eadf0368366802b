namespace BraleMex.TacticalBattle
{
    /// <summary>
    /// Saved as an int in TacticalMapUnit.type, so the numbering must stay stable.
    /// </summary>
    public enum TacticalUnitType
    {
        Taarruz = 0,
        Muhafiz = 1,
        Topcu = 2
    }
}

namespace BraleMex
{
    /// <summary>
    /// Bot level on the 0..5 scale; ToString() is shown to the player.
    /// </summary>
    public enum BotDifficulty
    {
        Acemi = 0,
        Kolay = 1,
        Rahat = 2,
        Dengeli = 3,
        Zor = 4,
        Uzman = 5
    }
}

namespace BraleMex
{
    /// <summary>
    /// The screen OnGUI draws.
    /// </summary>
    public enum ScreenState { MainMenu, Setup, OnlineLobby, Gameplay, TacticalBattle }

    /// <summary>
    /// Sounds GameAudio plays.
    /// </summary>
    public enum GameCue { Select, Place, Fortify, Conquest, Trade, Dice, Turn, Victory }

    /// <summary>
    /// The kind of move a map feedback shows.
    /// </summary>
    public enum FeedbackKind { Reinforcement, Transfer, Conquest }

    /// <summary>
    /// Combat cards of the prototype match, sent and saved as ints.
    /// </summary>
    public enum CombatCardType { None = 0, Focus = 1, Precision = 2 }

    public static class LogicEngine
    {
        /// <summary>
        /// Owner value of a region nobody holds; never a player index.
        /// </summary>
        public const int NO_OWNER = -1;
    }
}

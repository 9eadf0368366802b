namespace BraleMex.Online
{
    /// <summary>
    /// The three controller calls of the room, and the profile folder of the stored session.
    /// </summary>
    public partial class OnlineManager
    {
        private WorldGame controller;

        public void BindController(WorldGame controller)
        {
            this.controller = controller;
        }

        partial void ReadControllerMap(ref WorldMap map)
        {
            if (controller != null) map = controller.CurrentMap;
        }

        partial void ControllerInitializeMatch(StartMatchData data)
        {
            if (controller != null) controller.InitializeOnlineMatch(data);
        }

        partial void ControllerReturnToLobby(OnlineLobbyState lobby)
        {
            if (controller != null) controller.HandleReturnToLobbyReceived(lobby);
        }
    }

    public static partial class OnlineSessionStorage
    {
        static partial void ReadDataDirectory(ref string directory)
        {
            directory = WorldGame.ActiveDataDirectory;
        }
    }
}

using System;

namespace BraleMex
{
    /// <summary>
    /// One seat of the match setup: slots 0-2 belong to team A (teamId 0), 3-5 to team B.
    /// </summary>
    [Serializable]
    public class MatchSlot
    {
        public int slotId;
        public int teamId;
        public SlotType slotType;
        public string name;
        public bool isActive;
        /// <summary>
        /// Below 0 means unset; MatchConfig.GetEffectiveColorIndex then uses slotId % 6.
        /// </summary>
        public int colorIndex = -1;
        public int botLevel;
        public bool IsHuman => slotType == SlotType.Human;
        public bool IsBot => slotType == SlotType.Bot;
    }
}

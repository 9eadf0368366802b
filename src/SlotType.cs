/*
 * Two slot kinds; Human takes value 0 and Bot 1, by declaration order.
 */
namespace BraleMex
{
    public enum SlotType
    {
        Human,
        Bot
    }
}

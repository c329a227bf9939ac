/*
 * Item groups the terminal can filter by; All turns the category filter off.
 */
namespace ChestTerminal
{
    public enum Category
    {
        All,
        Materials,
        Food,
        Potions,
        Weapons,
        Armor,
        Ammo,
        Tools,
        Trophies,
        Fish,
        Misc,
        Magic
    }
}

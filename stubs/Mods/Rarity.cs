// Stand-ins for the rarity mods Epic Loot (randyknapp.mods.epicloot) and Path of Valheiman
// (treextr.pathofvalheiman). Each keeps an item's rarity in the item's custom data under its own key.

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public static class ItemDataExtensions
    {
        public const string Key = "EpicLoot.Rarity";

        public static bool IsMagic(this ItemDrop.ItemData item) => item.m_customData.ContainsKey(Key);

        public static ItemRarity GetRarity(this ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(Key, out var r) && System.Enum.TryParse<ItemRarity>(r, true, out var rarity) ? rarity : ItemRarity.Magic;

        public static void SetRarity(this ItemDrop.ItemData item, ItemRarity rarity) => item.m_customData[Key] = rarity.ToString();
    }
}

namespace Valheiman.Api
{
    public static class Items
    {
        public const string Key = "Valheiman.Rarity";

        /// <summary>The rarity name, or null for a plain item.</summary>
        public static string RarityOf(ItemDrop.ItemData item) => item.m_customData.TryGetValue(Key, out var r) ? r : null;

        public static void SetRarity(ItemDrop.ItemData item, string rarity) => item.m_customData[Key] = rarity;
    }
}

/*
 * Supplies the mod's own interface strings in English and Russian. T picks the Russian table when
 * the game's selected language is Russian and English otherwise, checking on every call so a
 * language change takes effect at once. An unknown key comes back unchanged. Some entries are
 * format strings whose {0} and {1} placeholders callers fill with string.Format.
 */
using System.Collections.Generic;

namespace ChestTerminal
{
    internal static class Loc
    {
        /// <summary>
        /// Both tables must carry the same keys, because a key missing from one table shows as the
        /// raw key in that language instead of falling back to the other table.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "open", "Open terminal (radius {0} m)" },
            { "search", "Search item or category..." },
            { "status", "Chests in range: {0}   Radius: {1} m" },
            { "chests_full", "No room in the chests, item returned" },
            { "title", "Chest terminal" },
            { "set_radius", "Chest radius" },
            { "set_radius_tip", "Chests within this many meters of the terminal are shown." },
            { "set_columns", "Window width (slots)" },
            { "set_columns_tip", "How many slots wide the terminal window is. Applies the next time you open it." },
            { "set_merge", "One slot per item" },
            { "set_merge_tip", "Show all items of one kind as a single slot with the total amount. You take out up to one full stack at a time." },
            { "set_carts", "Include carts and ships" },
            { "set_carts_tip", "Also show what is stored in carts and ships in range." },
            { "cat_All", "All" },
            { "cat_Materials", "Materials" },
            { "cat_Food", "Food" },
            { "cat_Potions", "Meads" },
            { "cat_Weapons", "Weapons" },
            { "cat_Armor", "Armor" },
            { "cat_Ammo", "Ammo" },
            { "cat_Tools", "Tools" },
            { "cat_Trophies", "Trophies" },
            { "cat_Fish", "Fish" },
            { "cat_Misc", "Misc" },
        };

        /// <summary>
        /// Russian counterparts of the English entries, looked up by the same keys.
        /// </summary>
        private static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            { "open", "Открыть терминал (радиус {0} м)" },
            { "search", "Поиск предмета или категории..." },
            { "status", "Сундуков рядом: {0}   Радиус: {1} м" },
            { "chests_full", "В сундуках нет места, предмет возвращён" },
            { "title", "Терминал сундуков" },
            { "set_radius", "Радиус сундуков" },
            { "set_radius_tip", "Показываются сундуки в пределах этого расстояния от терминала, в метрах." },
            { "set_columns", "Ширина окна (ячеек)" },
            { "set_columns_tip", "Сколько ячеек в ширину у окна терминала. Применяется при следующем открытии." },
            { "set_merge", "Одна ячейка на предмет" },
            { "set_merge_tip", "Показывать одинаковые предметы одной ячейкой с общим количеством. За раз берётся до одной полной стопки." },
            { "set_carts", "Телеги и корабли" },
            { "set_carts_tip", "Показывать также содержимое телег и кораблей в радиусе." },
            { "cat_All", "Все" },
            { "cat_Materials", "Материалы" },
            { "cat_Food", "Еда" },
            { "cat_Potions", "Зелья" },
            { "cat_Weapons", "Оружие" },
            { "cat_Armor", "Броня" },
            { "cat_Ammo", "Боеприпасы" },
            { "cat_Tools", "Инструменты" },
            { "cat_Trophies", "Трофеи" },
            { "cat_Fish", "Рыба" },
            { "cat_Misc", "Прочее" },
        };

        /// <summary>
        /// Null-safe: until the game's localization exists, English is used.
        /// </summary>
        public static bool IsRussian =>
            Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";

        /// <summary>
        /// For example T("title") gives "Chest terminal" in English, and T("nope") returns "nope".
        /// </summary>
        public static string T(string key)
        {
            return (IsRussian ? Ru : En).TryGetValue(key, out var text) ? text : key;
        }

        /// <summary>
        /// Builds the key from the enum member's name, so Category.Potions looks up "cat_Potions",
        /// which shows as "Meads" in English; renaming a member needs matching keys in both tables.
        /// </summary>
        public static string Category(Category c)
        {
            return T("cat_" + c);
        }
    }
}

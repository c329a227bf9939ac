/*
 * Supplies the terminal's UI text in English or Russian, keyed by short identifiers. T chooses the
 * table from the game's selected language at each call. Category and Sub build their keys from a
 * prefix, so the key sets of both tables must follow Category member names and the entries in
 * Catalog.Subs. Some strings contain numbered placeholders for callers to fill in.
 */
using System.Collections.Generic;

namespace ChestTerminal
{
    /// <summary>
    /// The key "cat_All" suggests a Category member named All. The "sort_" keys pair with sort mode
    /// names such as Category, Name, Amount and Recent.
    /// </summary>
    static class Loc
    {
        /// <summary>
        /// Evaluated on every call, so a language change takes effect immediately. Only the exact
        /// name "Russian" selects Russian text; every other language, and a missing Localization,
        /// gets English.
        /// </summary>
        public static bool IsRussian => Localization.instance != null &&
            Localization.instance.GetSelectedLanguage() == "Russian";

        /// <summary>
        /// A key missing from the chosen table returns the key itself, not the English text. Any
        /// key added to one table therefore needs a matching entry in the other, or the raw key
        /// will show on screen.
        /// </summary>
        public static string T(string key) => (IsRussian ? Ru : En).TryGetValue(key, out var s) ? s : key;

        /// <summary>
        /// The key comes from the enum member name; for example, Food gives "cat_Food".
        /// </summary>
        public static string Category(Category c) => T("cat_" + c);
        /// <summary>
        /// Keys come from Subs entries: "metals" becomes "sub_metals", and Magic entries become
        /// "sub_rar_" plus a rarity key. The shared "other" entry in several categories maps to the
        /// single "sub_other".
        /// </summary>
        public static string Sub(string key) => T("sub_" + key);

        /// <summary>
        /// English texts. In "open", {0} is the radius and {1} the chest count, in the reverse of
        /// their order in the text, so callers pass the radius first. "status" uses {0} for the
        /// count and {1} for the radius. "full_returned" and "full_dropped" take two values: {0}
        /// comes before the × and {1} after it.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "open", "Open terminal ({1} chests, {0} m)" },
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
            { "sub_metals", "Metals & ore" }, { "sub_wood", "Wood" }, { "sub_stone", "Stone & minerals" },
            { "sub_creature", "Creature parts" }, { "sub_plants", "Plants & produce" }, { "sub_other", "Other" },
            { "sub_food_hp", "Health" }, { "sub_food_stamina", "Stamina" }, { "sub_food_eitr", "Eitr" }, { "sub_food_mix", "Balanced" },
            { "sub_mead_hp", "Healing" }, { "sub_mead_stamina", "Stamina" }, { "sub_mead_eitr", "Eitr" }, { "sub_mead_resist", "Resistance" },
            { "sub_swords", "Swords" }, { "sub_axes", "Axes" }, { "sub_clubs", "Clubs" }, { "sub_spears", "Spears" },
            { "sub_polearms", "Polearms" }, { "sub_knives", "Knives" }, { "sub_fists", "Fists" }, { "sub_bows", "Bows" },
            { "sub_crossbows", "Crossbows" }, { "sub_magic", "Staffs" }, { "sub_pickaxes", "Pickaxes" },
            { "sub_helmets", "Helmets" }, { "sub_chests", "Chest" }, { "sub_legs", "Legs" }, { "sub_capes", "Capes" },
            { "sub_shields", "Shields" }, { "sub_gloves", "Gloves" }, { "sub_utility", "Belts & utility" }, { "sub_trinkets", "Trinkets" },
            { "sub_arrows", "Arrows" }, { "sub_bolts", "Bolts" },
            { "sub_building", "Building & farming" }, { "sub_torches", "Torches" }, { "sub_fishing", "Fishing" },
            { "cat_Magic", "Magic" },
            { "sub_rar_magic", "Magic" }, { "sub_rar_rare", "Rare" }, { "sub_rar_epic", "Epic" },
            { "sub_rar_unique", "Unique" }, { "sub_rar_legendary", "Legendary" }, { "sub_rar_mythic", "Mythic" }, { "sub_rar_ancient", "Ancient" },
            { "status2", "Chests: {0} · Kinds: {1} · Free slots: {2}" },
            { "sort_Category", "By category" }, { "sort_Name", "By name" }, { "sort_Amount", "By amount" }, { "sort_Recent", "Recently added" },
            { "deposit", "Store all" }, { "deposited", "Stored {0} items" }, { "deposit_none", "Nothing to store" },
            { "tidy", "Tidy up" }, { "tidied", "Chests tidied: {0} stacks merged" }, { "tidy_none", "The chests are already tidy" },
            { "full_returned", "No room in the chests: {0} × {1} returned to your inventory" },
            { "full_dropped", "No room in the chests or inventory: {0} × {1} dropped on the ground" },
            { "tip_mod", "Mod: {0}" },
            { "set_sort", "Sorting" },
            { "set_sort_tip", "Order of items in the terminal. Also switched with the button next to the search field." },
            { "set_modtip", "Mod name in tooltips" },
            { "set_modtip_tip", "Show which mod adds an item at the bottom of its tooltip." },
            { "set_ring", "Show radius" },
            { "set_ring_tip", "Draw the terminal radius on the ground while placing it or looking at it, and highlight the chests in range." },
            { "cat_All", "All" }, { "cat_Materials", "Materials" }, { "cat_Food", "Food" }, { "cat_Potions", "Meads" },
            { "cat_Weapons", "Weapons" }, { "cat_Armor", "Armor" }, { "cat_Ammo", "Ammo" }, { "cat_Tools", "Tools" },
            { "cat_Trophies", "Trophies" }, { "cat_Fish", "Fish" }, { "cat_Misc", "Misc" }
        };

        /// <summary>
        /// Russian texts with the same keys as En. Each string must keep the same placeholder
        /// numbers as its English pair, because callers pass the same arguments whatever the
        /// language; "open" here also puts {1} before {0}.
        /// </summary>
        static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            { "open", "Открыть терминал (сундуков: {1}, {0} м)" },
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
            { "sub_metals", "Металлы и руда" }, { "sub_wood", "Дерево" }, { "sub_stone", "Камень и минералы" },
            { "sub_creature", "Добыча с существ" }, { "sub_plants", "Растения и продукты" }, { "sub_other", "Прочее" },
            { "sub_food_hp", "Здоровье" }, { "sub_food_stamina", "Выносливость" }, { "sub_food_eitr", "Эйтр" }, { "sub_food_mix", "Сбалансированная" },
            { "sub_mead_hp", "Лечение" }, { "sub_mead_stamina", "Выносливость" }, { "sub_mead_eitr", "Эйтр" }, { "sub_mead_resist", "Защита" },
            { "sub_swords", "Мечи" }, { "sub_axes", "Топоры" }, { "sub_clubs", "Дубины" }, { "sub_spears", "Копья" },
            { "sub_polearms", "Древковое" }, { "sub_knives", "Ножи" }, { "sub_fists", "Кастеты" }, { "sub_bows", "Луки" },
            { "sub_crossbows", "Арбалеты" }, { "sub_magic", "Посохи" }, { "sub_pickaxes", "Кирки" },
            { "sub_helmets", "Шлемы" }, { "sub_chests", "Нагрудники" }, { "sub_legs", "Поножи" }, { "sub_capes", "Плащи" },
            { "sub_shields", "Щиты" }, { "sub_gloves", "Перчатки" }, { "sub_utility", "Пояса и аксессуары" }, { "sub_trinkets", "Безделушки" },
            { "sub_arrows", "Стрелы" }, { "sub_bolts", "Болты" },
            { "sub_building", "Стройка и поле" }, { "sub_torches", "Факелы" }, { "sub_fishing", "Рыбалка" },
            { "cat_Magic", "Магия" },
            { "sub_rar_magic", "Магические" }, { "sub_rar_rare", "Редкие" }, { "sub_rar_epic", "Эпические" },
            { "sub_rar_unique", "Уникальные" }, { "sub_rar_legendary", "Легендарные" }, { "sub_rar_mythic", "Мифические" }, { "sub_rar_ancient", "Древние" },
            { "status2", "Сундуков: {0} · Видов: {1} · Свободно ячеек: {2}" },
            { "sort_Category", "По категориям" }, { "sort_Name", "По имени" }, { "sort_Amount", "По количеству" }, { "sort_Recent", "Недавние" },
            { "deposit", "Сложить всё" }, { "deposited", "Сложено предметов: {0}" }, { "deposit_none", "Нечего складывать" },
            { "tidy", "Навести порядок" }, { "tidied", "Порядок наведён, объединено стопок: {0}" }, { "tidy_none", "В сундуках уже порядок" },
            { "full_returned", "Нет места в сундуках: {0} × {1} возвращено в инвентарь" },
            { "full_dropped", "Нет места ни в сундуках, ни в инвентаре: {0} × {1} упало на землю" },
            { "tip_mod", "Мод: {0}" },
            { "set_sort", "Сортировка" },
            { "set_sort_tip", "Порядок предметов в терминале. Переключается и кнопкой рядом с поиском." },
            { "set_modtip", "Мод в подсказке" },
            { "set_modtip_tip", "Показывать внизу подсказки предмета, какой мод его добавил." },
            { "set_ring", "Показывать радиус" },
            { "set_ring_tip", "Рисовать радиус терминала на земле при постройке и при наведении и подсвечивать сундуки внутри." },
            { "cat_All", "Все" }, { "cat_Materials", "Материалы" }, { "cat_Food", "Еда" }, { "cat_Potions", "Зелья" },
            { "cat_Weapons", "Оружие" }, { "cat_Armor", "Броня" }, { "cat_Ammo", "Снаряды" }, { "cat_Tools", "Инструменты" },
            { "cat_Trophies", "Трофеи" }, { "cat_Fish", "Рыба" }, { "cat_Misc", "Прочее" }
        };
    }
}

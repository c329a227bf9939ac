/*
 * Supplies the item rows from which the host builds hidden templates, dictionary words and mod
 * registrations. Each Info row gives a prefab name, a $-prefixed localization token, its English
 * text, the item type and stack limit, plus food, skill, ammo and quest values where they apply.
 * The helper factories fill in the usual stack sizes for each kind. Rows with a Mod belong to one
 * of the two plugins declared here and go to PrefabManager under that plugin; all other rows are
 * the game's own items.
 */
using BepInEx;
using static ItemDrop.ItemData;

namespace Example
{
    /// <summary>A small table of the game's items, and of two mods' items.</summary>
    public static class Items
    {
        /// <summary>
        /// One item kind; fields left unset keep their defaults: zero food values, the default
        /// skill, no mod, not a quest item, and an empty Ammo string.
        /// </summary>
        public class Info
        {
            /// <summary>
            /// Prefab is both the template name and the name commands use; Token keeps its leading
            /// $, which the host removes for the dictionary key.
            /// </summary>
            public string Prefab, Token, English, Ammo = "";
            public ItemType Type;
            /// <summary>
            /// Max stack size; above 1, the host prints counts for this item.
            /// </summary>
            public int Stack;
            /// <summary>
            /// Health, stamina and eitr values; left at zero for everything that is not food.
            /// </summary>
            public float Food, Stamina, Eitr;
            public Skills.SkillType Skill;
            /// <summary>
            /// Owning plugin for modded items; null means a vanilla item.
            /// </summary>
            public BepInPlugin Mod;
            /// <summary>
            /// Marks a quest item; only the forest crypt key sets it.
            /// </summary>
            public bool Quest;
        }

        /// <summary>
        /// Metadata for the two plugins that own modded items; these objects are the owners passed
        /// to PrefabManager.
        /// </summary>
        public static readonly BepInPlugin ForgeExpansion = new BepInPlugin("example.forgeexpansion", "Forge Expansion", "1.2.0");
        public static readonly BepInPlugin SeasonalFoods = new BepInPlugin("example.seasonalfoods", "Seasonal Foods", "0.9.1");

        /// <summary>
        /// Plain item whose stack defaults to 1, as for gear and tools.
        /// </summary>
        private static Info I(string prefab, string token, string english, ItemType type, int stack = 1) =>
            new Info { Prefab = prefab, Token = token, English = english, Type = type, Stack = stack };

        /// <summary>
        /// Food defaults to stacks of 10; Honey overrides this with 50.
        /// </summary>
        private static Info Food(string prefab, string token, string english, float hp, float stamina, float eitr, int stack = 10) =>
            new Info { Prefab = prefab, Token = token, English = english, Type = ItemType.Consumable, Stack = stack, Food = hp, Stamina = stamina, Eitr = eitr };

        /// <summary>
        /// Weapons never stack and carry a skill type.
        /// </summary>
        private static Info Weapon(string prefab, string token, string english, ItemType type, Skills.SkillType skill) =>
            new Info { Prefab = prefab, Token = token, English = english, Type = type, Stack = 1, Skill = skill };

        /// <summary>
        /// Ammo stacks to 100 and names its ammo type token.
        /// </summary>
        private static Info Ammo(string prefab, string token, string english, string ammo) =>
            new Info { Prefab = prefab, Token = token, English = english, Type = ItemType.Ammo, Stack = 100, Ammo = ammo };

        /// <summary>
        /// If a prefab name were repeated, the later row would win in the host's lookup.
        /// </summary>
        public static readonly Info[] All =
        {
            I("Wood", "$item_wood", "Wood", ItemType.Material, 50),
            I("FineWood", "$item_finewood", "Fine wood", ItemType.Material, 50),
            I("RoundLog", "$item_roundlog", "Core wood", ItemType.Material, 50),
            I("Stone", "$item_stone", "Stone", ItemType.Material, 50),
            I("Flint", "$item_flint", "Flint", ItemType.Material, 50),
            I("Coal", "$item_coal", "Coal", ItemType.Material, 50),
            I("Resin", "$item_resin", "Resin", ItemType.Material, 50),
            I("CopperOre", "$item_copperore", "Copper ore", ItemType.Material, 30),
            I("Copper", "$item_copper", "Copper", ItemType.Material, 30),
            I("Bronze", "$item_bronze", "Bronze", ItemType.Material, 30),
            I("Iron", "$item_iron", "Iron", ItemType.Material, 30),
            I("SurtlingCore", "$item_surtlingcore", "Surtling core", ItemType.Material, 20),
            I("DeerHide", "$item_deerhide", "Deer hide", ItemType.Material, 50),
            I("Feathers", "$item_feathers", "Feathers", ItemType.Material, 50),
            I("Thistle", "$item_thistle", "Thistle", ItemType.Material, 50),
            I("Dandelion", "$item_dandelion", "Dandelion", ItemType.Material, 50),
            Food("CookedMeat", "$item_meat_cooked", "Cooked boar meat", 30, 10, 0),
            Food("Honey", "$item_honey", "Honey", 8, 35, 0, 50),
            Food("YggdrasilPorridge", "$item_yggdrasilporridge", "Yggdrasil porridge", 27, 13, 80),
            Food("SerpentStew", "$item_serpentstew", "Serpent stew", 80, 80, 0),
            I("MeadHealthMinor", "$item_mead_hp_minor", "Minor healing mead", ItemType.Consumable, 10),
            I("MeadStaminaMinor", "$item_mead_stamina_minor", "Minor stamina mead", ItemType.Consumable, 10),
            I("MeadEitrMinor", "$item_mead_eitr_minor", "Minor eitr mead", ItemType.Consumable, 10),
            I("MeadPoisonResist", "$item_mead_poisonresist", "Poison resistance mead", ItemType.Consumable, 10),
            I("MeadTasty", "$item_mead_tasty", "Tasty mead", ItemType.Consumable, 10),
            Weapon("SwordIron", "$item_sword_iron", "Iron sword", ItemType.OneHandedWeapon, Skills.SkillType.Swords),
            Weapon("AxeBronze", "$item_axe_bronze", "Bronze axe", ItemType.OneHandedWeapon, Skills.SkillType.Axes),
            Weapon("Club", "$item_club", "Club", ItemType.OneHandedWeapon, Skills.SkillType.Clubs),
            Weapon("SpearBronze", "$item_spear_bronze", "Bronze spear", ItemType.OneHandedWeapon, Skills.SkillType.Spears),
            Weapon("AtgeirBronze", "$item_atgeir_bronze", "Bronze atgeir", ItemType.TwoHandedWeapon, Skills.SkillType.Polearms),
            Weapon("KnifeFlint", "$item_knife_flint", "Flint knife", ItemType.OneHandedWeapon, Skills.SkillType.Knives),
            Weapon("FistFenrirClaw", "$item_fistweapon_fenris", "Fenris claws", ItemType.TwoHandedWeapon, Skills.SkillType.Unarmed),
            Weapon("Bow", "$item_bow", "Crude bow", ItemType.Bow, Skills.SkillType.Bows),
            Weapon("CrossbowArbalest", "$item_crossbow_arbalest", "Arbalest", ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows),
            Weapon("StaffFireball", "$item_stafffireball", "Staff of embers", ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic),
            Weapon("Snowball", "$item_snowball", "Snowball", ItemType.OneHandedWeapon, Skills.SkillType.None),
            Weapon("PickaxeAntler", "$item_pickaxe_antler", "Antler pickaxe", ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes),
            I("HelmetBronze", "$item_helmet_bronze", "Bronze helmet", ItemType.Helmet),
            I("ArmorBronzeChest", "$item_chest_bronze", "Bronze plate cuirass", ItemType.Chest),
            I("ArmorBronzeLegs", "$item_legs_bronze", "Bronze plate leggings", ItemType.Legs),
            I("CapeDeerHide", "$item_cape_deerhide", "Deer hide cape", ItemType.Shoulder),
            I("ShieldWood", "$item_shield_wood", "Wood shield", ItemType.Shield),
            I("GlovesTroll", "$item_gloves_troll", "Troll hide gloves", ItemType.Hands),
            I("BeltStrength", "$item_beltstrength", "Megingjord", ItemType.Utility),
            I("TrinketBronzeHealth", "$item_trinket_bronzehealth", "Bronze health trinket", ItemType.Trinket),
            Ammo("ArrowWood", "$item_arrow_wood", "Wood arrow", "$ammo_arrows"),
            Ammo("BoltBone", "$item_bolt_bone", "Bone bolt", "$ammo_bolts"),
            Ammo("BombOoze", "$item_bomb_ooze", "Ooze bomb", "$ammo_bombs"),
            I("Hammer", "$item_hammer", "Hammer", ItemType.Tool),
            I("Hoe", "$item_hoe", "Hoe", ItemType.Tool),
            I("Torch", "$item_torch", "Torch", ItemType.Torch),
            I("FishingRod", "$item_fishingrod", "Fishing rod", ItemType.Tool),
            I("Tankard", "$item_tankard", "Tankard", ItemType.Tool),
            I("TrophyDeer", "$item_trophy_deer", "Deer trophy", ItemType.Trophy, 20),
            I("Fish1", "$animal_fish1", "Perch", ItemType.Fish),
            I("CryptKey", "$item_cryptkey", "Swamp key", ItemType.Misc),
            new Info { Prefab = "HildirKey_forestcrypt", Token = "$item_hildirkey_forestcrypt", English = "Forest crypt key", Type = ItemType.Misc, Stack = 1, Quest = true },
            new Info { Prefab = "SteelIngot", Token = "$item_steelingot", English = "Steel ingot", Type = ItemType.Material, Stack = 30, Mod = ForgeExpansion },
            new Info { Prefab = "PumpkinPie", Token = "$item_pumpkinpie", English = "Pumpkin pie", Type = ItemType.Consumable, Stack = 10, Food = 40, Stamina = 20, Mod = SeasonalFoods },
        };
    }
}

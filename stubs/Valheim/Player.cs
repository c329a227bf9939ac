// Stand-in for the game's session and characters (Game, PlayerProfile, Character, Humanoid,
// Player): the local player has a backpack of 8 x 4 slots whose top row is the hotbar.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    private readonly long m_playerID = Random.Shared.NextInt64(1L, long.MaxValue);
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

    /// <summary>Drops an amount of the item in front of the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        var dropped = item.Clone();
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(dropped, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_placementGhost;
}

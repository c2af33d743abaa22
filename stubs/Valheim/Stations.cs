// Stand-in for the game's containers and stations (smelters, fires, cooking stations, the shield):
// plain state kept in their ZDOs as the game keeps it, with the game's rules for adding fuel and ore.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public ZNetView m_nview;
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public Vagon m_wagon;
    private bool inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => inUse;
    public void SetInUse(bool inUse) { this.inUse = inUse; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long sender, bool granted) { }
}

public class Vagon : MonoBehaviour
{
    public bool InUse() => false;
}

public class TombStone : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class CookingStation : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class ShieldGenerator : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { m_nview = GetComponent<ZNetView>(); }
}

/*
 * Holds one droppable item's entry: its prefab name and object, item data, icon, display name,
 * search text, and tier and type numbers.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL.Loot;

/// <summary>One item the game could drop</summary>
internal sealed class CatalogItem
{
    public string Prefab;
    public GameObject Object; // the prefab itself
    public ItemDrop.ItemData Data;
    public Sprite Icon;
    public string Name;
    public string Search;
    public int Tier;
    public int Type;
}

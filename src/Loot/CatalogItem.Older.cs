/*
 * Plain data for one catalogue entry: prefab, game object, item data, icon, names, search text,
 * tier and type.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SortByQoL.Loot;

internal sealed class CatalogItem
{
    public string Prefab;
    public GameObject Object;

    public ItemDrop.ItemData Data;
    public Sprite Icon;
    public string Name;
    public string Search;

    public int Tier;
    public int Type;
}

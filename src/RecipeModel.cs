/*
 * Holds the data the recipe list works on: one Entry per row and a Model with counts and icons per
 * group.
 */
using UnityEngine;

namespace SortByQoL
{
    // One row of the recipe list.
    internal sealed class Entry
    {
        public object Boxed;
        public Recipe Recipe;
        public GameObject Element;
        public bool Can;
        public float[] Key;
        public string Name;
    }

    // The group counts and the icon of every group.
    internal sealed class Model
    {
        /// <summary>
        /// Seven groups with sixteen kinds each; Total[g], Kinds[g][k] and Pictures[g][k] share
        /// their indices, so g must be below 7 and k below 16.
        /// </summary>
        public readonly int[] Total = new int[7];
        public readonly int[][] Kinds = new int[][]
        {
            new int[16], new int[16], new int[16], new int[16],
            new int[16], new int[16], new int[16]
        };
        public readonly Sprite[][] Pictures = new Sprite[][]
        {
            new Sprite[16], new Sprite[16], new Sprite[16], new Sprite[16],
            new Sprite[16], new Sprite[16], new Sprite[16]
        };
    }
}

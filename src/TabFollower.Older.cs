/*
 * A component that calls Drawer.Place in every LateUpdate, after that frame's Update work.
 */
using UnityEngine;

namespace SortByQoL;

/// <summary>Keeps the drawer under the tab strip however much the strip grows,
/// after everything that lays either one out for the frame.</summary>
public sealed class TabFollower : MonoBehaviour
{
    void LateUpdate() => Drawer.Place();
}

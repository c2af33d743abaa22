/*
 * Two components that report to the drawer: one calls Drawer.Place after each frame's updates, the
 * other calls Drawer.MarkTyping every frame the search field is focused.
 */
using UnityEngine;

namespace SortByQoL
{
    public sealed class TabFollower : MonoBehaviour
    {
        private void LateUpdate()
        {
            Drawer.Place();
        }
    }


    // Tells the drawer while the search field has focus.
    public sealed class TypingWatch : MonoBehaviour
    {
        public TMPro.TMP_InputField Field;

        private void Update()
        {
            if (Field != null && Field.isFocused) Drawer.MarkTyping();
        }
    }
}

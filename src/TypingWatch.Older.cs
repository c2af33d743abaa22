/*
 * Each frame, while the assigned input field has focus, calls Drawer.MarkTyping; with no field set
 * it does nothing.
 */
using TMPro;
using UnityEngine;

namespace SortByQoL;

/// <summary>Tells the drawer when its search box has the keyboard, so its panel
/// stays up while the text is being written into.</summary>
public sealed class TypingWatch : MonoBehaviour
{
    public TMP_InputField Field;

    void Update()
    {
        if (Field != null && Field.isFocused) Drawer.MarkTyping();
    }
}

// Stand-in for the game's characters and the local player: plain state that the plug-in reads and
// sets; messages shown to the player are kept so that the host can print them.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Every message shown to this player, oldest first.</summary>
    public readonly List<string> Messages = new List<string>();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Messages.Add(msg);
        Debug.Log("[" + type + "] " + msg);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    public static Localization instance { get; set; } = new Localization();
    private string language = "English";

    public string GetSelectedLanguage() => language;
    public void SetLanguage(string name) { language = name; }
    public string Localize(string text) => text != null && text.StartsWith("$") ? text.Substring(1) : text;
}

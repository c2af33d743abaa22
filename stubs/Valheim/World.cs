// Stand-in for the game's world objects that hold drops (creatures, trees, rocks, pickables, hives,
// traders, fermenters) and for its other windows (menu, map, chat, console, text input, store):
// plain fields that the host fills, and visibility flags that the host sets.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1; public int m_amountMax = 1; }
    public List<Drop> m_drops = new List<Drop>();
}

public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class TreeBase : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class TreeLog : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class MineRock : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class Fish : MonoBehaviour { public DropTable m_extraDrops = new DropTable(); }
public class Beehive : MonoBehaviour { public ItemDrop m_honeyItem; }
public class SapCollector : MonoBehaviour { public ItemDrop m_spawnItem; }

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class PickableItem : MonoBehaviour
{
    public struct RandomItem { public ItemDrop m_itemPrefab; public int m_stackMin; public int m_stackMax; }
    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];
}

public class Trader : MonoBehaviour
{
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price = 1; }
    public List<TradeItem> m_items = new List<TradeItem>();
}

public class Fermenter : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 6; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// Always true in this stub, whereas the game refuses a point inside an active ward that the
    /// player is not permitted on.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance = new GameObject("DLCMan").AddComponent<DLCMan>();
    /// <summary>
    /// Always true here for any name; the game asks the platform whether that DLC is owned.
    /// </summary>
    public bool IsDLCInstalled(string name) => true;
}

public class UIGamePad : MonoBehaviour
{
    public KeyCode m_keyCode;
    public string m_zinputKey = "";
    public GameObject m_hint;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Minimap : MonoBehaviour
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

/// <summary>The game's console: commands registered by name, run from a typed line.</summary>
public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command; Description = description; this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Debug.Log(text);
    }

    /// <summary>Runs a typed line; an unknown command is answered, as the game does.</summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else
            AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Print(string text) { AddString(text); }
}

/*
 * Supplies English or Polish interface texts; each string is picked from the game's selected
 * language at the moment it is read, and centre-screen messages go to the local player.
 */
namespace SortByQoL;

/// <summary>Small bits shared by the different windows</summary>
internal static class Texts
{
    /// <summary>
    /// True only when a Localization instance exists and reports exactly "Polish"; any other
    /// language, or no instance yet, falls back to English.
    /// </summary>
    private static bool Pl => Localization.instance != null &&
                              Localization.instance.GetSelectedLanguage() == "Polish";

    /// <summary>
    /// Evaluated on every read, so a language change shows up the next time a text is fetched.
    /// </summary>
    private static string T(string en, string pl) => Pl ? pl : en;

    internal static void Say(string text)
    {
        // Without a local player, for example outside a game, the message is dropped.
        if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    internal static string QuickStack => T("Quick Stack", "Przenieś zgodne");
    internal static string StoreAll => T("Store All", "Przenieś wszystko");
    internal static string Sort => T("Sort", "Sortuj");
    internal static string Restock => T("Restock", "Uzupełnij");

    // --- chest quick stack
    internal static string Trash => T("Trash", "Zniszcz");
    internal static string QuickTrash => T("Quick trash?", "Zniszczyć przedmiot(y)?");
    internal static string DestroyItem => T("Destroy item?", "Zniszczyć przedmiot?");
    internal static string NothingToStack => T("Nothing to quick stack", "Nie masz nic do przeniesienia");
    /// <summary>
    /// The count picks the wording: 0 and 1 have fixed texts, and every other value, negatives
    /// included, goes through the format, so 5 gives "Stacked 5 items".
    /// </summary>
    internal static string Stacked(int n)
    {
        if (n == 0) return T("Stacked 0 items", "Przeniesiono 0 przedmiotów");
        if (n == 1) return T("Stacked 1 item", "Przeniesiono 1 przedmiot");
        return string.Format(T("Stacked {0} items", "Przeniesiono {0} przedmioty(ów)"), n);
    }

    // --- chest restocking
    internal static string NothingToRestock => T("Nothing to restock", "Nic do uzupełnienia");
    internal static string RestockNone(int total) => string.Format(T("Couldn't restock (0/{0})", "Nie można uzupełnić (0/{0})"), total);
    /// <summary>
    /// For example RestockPartial(2, 5) reads "Partially restocked (2/5)".
    /// </summary>
    internal static string RestockPartial(int some, int total) => string.Format(T("Partially restocked ({0}/{1})", "Częściowo uzupełnione ({0}/{1})"), some, total);
    internal static string RestockFull(int total) => string.Format(T("Fully restocked (total: {0})", "Uzupełniono (wszystko: {0})"), total);

    // --- trash can
    internal static string CantTrashFavourite => T("Can't trash favorited item!", "Nie można zniszczyć ulubionego przedmiotu!");
    internal static string CantFlagFavourite => T("Can't trash flag a favorited item!", "Nie można zniszczyć oznaczonego jako ulubiony przedmiotu!");
    internal static string CantTrashHotbar => T("Settings disallow trashing of item in hotkey bar!", "Ustawienia blokują niszczenie przedmiotów z paska szybkiego dostępu!");
    internal static string CantFavouriteTrash => T("Can't favorite a trash flagged item!", "Nie można dodać do ulubionych przedmiotu oznaczonego do zniszczenia!");
    internal static string FavouriteHint => T("Will not be quick stacked, sorted,\nstore all'd or trashed", "Ulubione - nie będzie przenoszone, sortowane,\nlub niszczone");
    internal static string ThroughInventory => T("Someone else holds this chest: move it through your inventory", "Ktoś inny trzyma tę skrzynię: przełóż przez swój ekwipunek");
    internal static string TrashHint => T("Can be quick trashed", "Może być szybko usunięty");
    internal static string CantDropFavourite => T("Can't drop a favorited item!", "Nie można wyrzucić ulubionego przedmiotu!");
    internal static string KeptBack(string name) => string.Format(T("{0} is kept back", "{0} jest zatrzymany"), name);
    internal static string MarkFavourite => T("Favorite", "Ulubiony");
    internal static string MarkKeep => T("Keep", "Zatrzymaj");
    internal static string MarkNoUse => T("Don't use", "Nie używaj");
    internal static string MarkLoot => T("Don't pick up", "Nie podnoś");
    internal static string MarkDestroy => T("Destroy", "Zniszcz");
    /// <summary>
    /// The singular day word is used only for exactly 1, so LastsFor(1, 3) gives "Lasts: 1 day 3 h"
    /// and LastsFor(0, 3) uses "days".
    /// </summary>
    internal static string LastsFor(int days, int hours)
        => string.Format(T("Lasts: {0} {1} {2} h", "Starczy na: {0} {1} {2} godz."),
                         days, days == 1 ? T("day", "dzień") : T("days", "dni"), hours);

    // --- loot filter
    internal static string LootBiome => T("Biome", "Biom");
    internal static string LootTierTab => T("Tier", "Tier");
    internal static string LootTypeTab => T("Type", "Rodzaj");
    internal static string LootAll => T("All", "Wszystko");
    internal static string LootClearAsk => T("Are you sure you want to clear the whole filter?", "Na pewno chcesz wyczyścić cały filtr?");
    internal static string LootOther => T("Other", "Inne");
    internal static string LootNothing => T("Nothing matches", "Nic nie pasuje");
    internal static string LootOff => T("Filtering is off. Pick a page.", "Filtr wyłączony. Wybierz stronę.");
    internal static string LootEmpty => T("Left click an item on the left to stop picking it up", "Kliknij item po lewej, żeby go nie podnosić");
    internal static string LootCount(int n) => string.Format(T("Not picked up: {0}", "Nie podnoszone: {0}"), n);
    internal static string LootHow(string key) => string.Format(T("Left click: add    Right click on the list: remove    {0}: open / close", "LPM: dodaj    PPM na liście: usuń    {0}: otwórz / zamknij"), key);

    /// <summary>
    /// Tiers 0 to 7 have names; any other value, negative included, falls back to LootOther.
    /// </summary>
    internal static string LootTier(int tier)
    {
        switch (tier)
        {
            case 0: return T("Wood", "Drewno");
            case 1: return T("Bronze", "Brąz");
            case 2: return T("Iron", "Żelazo");
            case 3: return T("Silver", "Srebro");
            case 4: return T("Black metal", "Czarny metal");
            // The same word in both languages, so it bypasses T.
            case 5: return "Eitr";
            case 6: return T("Flametal", "Płomienny metal");
            case 7: return T("Gold", "Złoto");
            default: return LootOther;
        }
    }

    /// <summary>
    /// Types 0 to 6 have names; any other value falls back to LootOther.
    /// </summary>
    internal static string LootType(int type)
    {
        switch (type)
        {
            case 0: return T("Weapons", "Broń");
            case 1: return T("Armor", "Pancerz");
            case 2: return T("Ammo", "Amunicja");
            case 3: return T("Tools", "Narzędzia");
            case 4: return T("Food", "Jedzenie");
            case 5: return T("Materials", "Materiały");
            case 6: return T("Trophies", "Trofea");
            default: return LootOther;
        }
    }
}

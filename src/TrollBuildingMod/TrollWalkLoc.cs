namespace TrollBuildingMod;

// Picks the text for the game's selected language; English for any other
// language, or while the game has none selected yet.
public static class TrollWalkLoc {
    public static string T(string en, string ru, string uk, string es)
    {
        switch (Localization.instance?.GetSelectedLanguage())
        {
            case "Russian": return ru;
            case "Ukrainian": return uk;
            case "Spanish": return es;
            default: return en;
        }
    }
}

/*
 * Lists the banner motifs and maps a motif and a shape to an artwork path in the asset bundle.
 * Each Motif carries the id used in prefab names, its German and English display names, the item
 * used as dye, and a legacy flag. The registry loads legacy motifs from prebuilt per-shape
 * textures instead of from SourcePath.
 */
namespace ClanholdDecor
{
internal static class BannerCatalog
{
    internal static string SourcePath(string id, string shape)
    {
        // Wide banners read from the sails folder, long ones from shields/tower, and every other
        // shape from shields/round.
        return shape == "wide" ? "assets/textures/sails/" + id + ".png"
            : "assets/textures/shields/" + (shape == "long" ? "tower" : "round")
                + "/" + id + ".png";
    }

    /// <summary>
    /// Every entry is registered in all four shapes. Ids must differ, because two equal ids would
    /// produce the same prefab names and translation keys.
    /// </summary>
    internal static readonly Motif[] Motifs =
    {
        new Motif("eldevel", "EldeVel", "EldeVel", "Coal", true),
        new Motif("sollatia", "SollaTia", "SollaTia", "Raspberry", true),
        new Motif("eldevel_dragon", "EldeVel – Drachenstreifen", "EldeVel – Dragon Stripes", "Coal"),
        new Motif("yggdrasil", "Yggdrasil – Weltenbaum", "Yggdrasil – World Tree", "Coal"),
        new Motif("jormungandr", "Jörmungandr – Midgardschlange", "Jormungandr – World Serpent", "Coal"),
        new Motif("raven", "Rabenflug", "Raven Flight", "Coal"),
        new Motif("thor", "Thor – Mjölnir", "Thor – Mjolnir", "Coal"),
        new Motif("odin", "Odin – Allvater", "Odin – Allfather", "Coal"),
        new Motif("eldevel_ember", "EldeVel – Glutschwingen", "EldeVel – Ember Wings", "Coal"),
        new Motif("eldevel_storm", "EldeVel – Sturmwappen", "EldeVel – Storm Crest", "Coal"),
        new Motif("moonwolf", "Mondwolf", "Moon Wolf", "Coal"),
        new Motif("mountaingoat", "Bergziege", "Mountain Goat", "Coal"),
        new Motif("ferngrove", "Farnhain", "Fern Grove", "Coal"),
        new Motif("thistlecrown", "Distelkrone", "Thistle Crown", "Coal"),
        new Motif("mushroomwood", "Pilzwald", "Mushroom Wood", "Coal"),
        new Motif("antlerhart", "Geweihkrone", "Antler Crown", "Coal"),
        new Motif("krakentide", "Krakenflut", "Kraken Tide", "Coal"),
        new Motif("sunshield", "Sonnenschild", "Sun Shield", "Coal"),
        new Motif("wildbloom", "Wildblumen", "Wildflowers", "Coal"),
        new Motif("moonmoth", "Mondfalter", "Moon Moth", "Coal"),
        new Motif("purplecrow", "Purpurkrähe", "Purple Crow", "Coal"),
        new Motif("dodo", "Dodo", "Dodo", "Coal"),
        new Motif("bear", "Bärenwacht", "Bearwatch", "Coal"),
    };

    internal sealed class Motif
    {
        internal readonly string Id, German, English, Pigment;
        internal readonly bool Legacy;
        /// <summary>
        /// Pigment defaults to Coal and Legacy to false; only sollatia uses another dye.
        /// </summary>
        internal Motif(string id, string german, string english,
            string pigment = "Coal", bool legacy = false)
        { Id = id; German = german; English = english; Pigment = pigment; Legacy = legacy; }
    }
}
}

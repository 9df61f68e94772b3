// J1 start and registration (with a device, headless, without a bundle), J2's registration half, J5 banners, J6 thrones.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ClanholdDecor.Tests;

/// <summary>
/// Checks piece registration through the plugin's log lines and the Hammer piece table in four
/// settings: a loaded world with a device, a headless run of the example program in a child
/// process, a copy of the plug-in loaded without its bundle, and a throne bundle whose seat has
/// been moved. AssertRegistered is shared by the in-process and headless runs, so both must print
/// the same marker lines and counts. Piece and Req look pieces up by name and turn their recipes
/// into strings that can be compared. Most tests read World.Log first for its side effect. Tests
/// that switch the language or add prefabs switch back or destroy them before the next test runs.
/// </summary>
public class RegistrationTests
{
    /// <summary>
    /// Each of these markers must appear exactly once, followed by a colon, in a log that counts as
    /// registered.
    /// </summary>
    static readonly string[] Lines = { "CLANHOLD_REGISTERED", "CLANHOLD_BARREL_REGISTERED", "CLANHOLD_NATIVE_SHIP_READY", "CLANHOLD_SHIELD_STYLES", "CLANHOLD_CAPE_STYLES" };

    /// <summary>
    /// Passes only when there is one waiting line, each marker once, 92 banner and 3 throne
    /// registrations, and no line starting with "[Error".
    /// </summary>
    static void AssertRegistered(string[] log)
    {
        Assert.Single(log, l => l.Contains("waiting for vanilla prefabs."));
        foreach (var line in Lines)
            Assert.Single(log, l => l.Contains(line + ":"));
        Assert.Equal(92, log.Count(l => l.Contains("CLANHOLD_BANNER_REGISTERED:")));
        Assert.Equal(3, log.Count(l => l.Contains("CLANHOLD_THRONE_REGISTERED:")));
        Assert.DoesNotContain(log, l => l.StartsWith("[Error"));
    }

    /// <summary>
    /// Single throws when the name is missing or appears twice in the Hammer table, so every lookup
    /// also checks that the name is unique.
    /// </summary>
    static Piece Piece(string name) => PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Single(p => p.name == name).GetComponent<Piece>();

    /// <summary>
    /// Formats each requirement as item:amount:recover and joins them with commas, e.g.
    /// "FineWood:10:True,Iron:2:True" for the crate.
    /// </summary>
    static string Req(Piece piece) => string.Join(",", piece.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}:{r.m_recover}"));

    [Fact]
    public void WithADeviceEveryRegistryFilesItsPiecesWithIcons()
    {
        AssertRegistered(World.Log);
        var pieces = PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.GetComponent<Piece>()).ToArray();
        Assert.Equal(92, pieces.Count(p => p.name.StartsWith("clan_banner_")));
        Assert.Equal(3, pieces.Count(p => p.name.StartsWith("clan_raven_throne")));
        Assert.Single(pieces, p => p.name == "clan_storage_barrel_small");
        // Unity's bool conversion makes this true only for an icon sprite that exists and has not
        // been destroyed.
        Assert.All(pieces, p => Assert.True(p.m_icon));
        var crate = Piece("clan_storage_crate_front");
        var container = crate.GetComponent<Container>();
        // The crate stores items in an 8 × 4 grid under a localisation key.
        Assert.Equal(("$clanhold_crate", 8, 4), (container.m_name, container.m_width, container.m_height));
        Assert.Equal("FineWood:10:True,Iron:2:True", Req(crate));
        Assert.Equal(("piece_workbench", "Clanbau"), (crate.m_craftingStation.name, crate.m_category));
        Assert.Equal(new Rect(0, 0, 256, 256), crate.m_icon.rect);
    }

    [Fact]
    public void HeadlessTheExampleRegistersTheSamePiecesWithoutIcons()
    {
        // Assuming the tests run from tests/bin/<configuration>/<framework>, the four ".." steps
        // reach the folder above tests, and the configuration and framework names are reused under
        // example/bin.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var example = Path.Combine(bin.FullName, "..", "..", "..", "..", "example", "bin", bin.Parent.Name, bin.Name, "Example.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.GetFullPath(example));
        start.ArgumentList.Add("-nographics");
        // Standard output is read to the end before WaitForExit, so a child that fills the pipe
        // cannot block while waiting for a reader.
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // The headless child must log the same markers and counts as the in-process world.
        AssertRegistered(output);
        // Listed pieces are the lines indented by two spaces. The 97 covers the 92 banners, the 3
        // thrones and two further entries.
        var listed = output.Where(l => l.StartsWith("  ")).ToArray();
        Assert.Equal(97, listed.Length);
        // Without graphics no icon is drawn, so each listed line must end with "(no icon)".
        Assert.All(listed, l => Assert.EndsWith("(no icon)", l));
    }

    [Fact]
    public void WithoutABundleTheCrateFailsAndNoRegistryRuns()
    {
        // Reading World.Log first lets the main plug-in's lines come before the count taken in
        // `before`.
        _ = World.Log;
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The copy is written to an empty temp folder under the plug-in's file name, with no
        // bundle next to it.
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(folder, "ClanholdDecor.dll"));
        // These counts mark where this load starts, so only the new log lines and the new plugin
        // are examined.
        int before = ManualLogSource.Lines.Count, plugins = Chainloader.Plugins.Count;
        // .NET hands back the already loaded assembly for the copy; the Chainloader gives the new plug-in the copy's location.
        Chainloader.LoadPlugins(folder);
        Assert.Equal(plugins + 1, Chainloader.Plugins.Count);
        var plugin = Chainloader.Plugins.Last();
        // Fires the event that registration waits on. The copy's handler then runs and fails on
        // the missing bundle.
        PrefabManager.FireVanillaPrefabsAvailable();
        var log = ManualLogSource.Lines.Skip(before).ToArray();
        // The extra plugin and the folder are removed before the asserts, so a failing assert
        // cannot leave them in the process for later tests.
        Chainloader.Plugins.Remove(plugin);
        UnityEngine.Object.Destroy(plugin);
        Directory.Delete(folder, true);
        Assert.Contains("waiting for vanilla prefabs.", log[0]);
        var error = Assert.Single(log, l => l.StartsWith("[Error"));
        Assert.Contains("Clanhold crate registration failed", error);
        // The error names the bundle path inside the copy's folder, which shows that the copy's
        // own location was used.
        Assert.Contains(Path.Combine(folder, "clanhold_windows"), error);
        // No marker line means no registry ran after the crate failed.
        Assert.DoesNotContain(log, l => l.Contains("CLANHOLD_"));
    }

    /// <summary>
    /// Searches every renderer, inactive ones included, for the material named prefix + "_cloth".
    /// First throws if it is missing.
    /// </summary>
    static Material Cloth(string prefix) => Piece(prefix).GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).First(m => m.name == prefix + "_cloth");

    [Fact]
    public void BannersDrawTheirArtAndIconsPerKind()
    {
        _ = World.Log;
        var art = Cloth("clan_banner_raven_small").mainTexture;
        // Each kind has its own sizes: raven art is 171 × 256 with a 128 icon, while eldevel keeps
        // a 64 × 64 texture with a 256 icon.
        Assert.Equal((171, 256), (art.width, art.height));
        Assert.Equal(new Rect(0, 0, 128, 128), Piece("clan_banner_raven_small").m_icon.rect);
        var legacy = Cloth("clan_banner_eldevel_small").mainTexture;
        Assert.Equal(("eldevel_small", 64, 64), (legacy.name, legacy.width, legacy.height));
        Assert.Equal(new Rect(0, 0, 256, 256), Piece("clan_banner_eldevel_small").m_icon.rect);
    }

    [Fact]
    public void BannersAreNamedPricedAndFiledPerShape()
    {
        var l = Localization.instance;
        // Joins the localised name and description with " | " so that one assert checks both.
        string Text(string key) => l.Localize("$" + key) + " | " + l.Localize("$" + key + "_description");
        _ = World.Log;
        Assert.Equal("EldeVel – Dragon Stripes – Long | Patterned wall banner. Cloth 0.95 × 2.4 m.", Text("clan_banner_eldevel_dragon_long"));
        // The finally block puts English back, so later tests compare English strings even if a
        // German assert fails.
        l.SetLanguage("German");
        try
        {
            Assert.Equal("EldeVel – Drachenstreifen – Lang | Gemustertes Wandbanner. Stofffläche 0,95 × 2,4 m.", Text("clan_banner_eldevel_dragon_long"));
            Assert.Equal("Bärenwacht – Torbanner | Gemustertes Wandbanner. Stofffläche 3 × 4 m.", Text("clan_banner_bear_gate"));
        }
        finally
        {
            l.SetLanguage("English");
        }
        // A gate costs four times a small banner (6→24, 2→8, 4→16). The odin wide banner uses Coal
        // where sollatia uses Raspberry.
        Assert.Equal("LeatherScraps:6:True,FineWood:2:True,Raspberry:4:True", Req(Piece("clan_banner_sollatia_small")));
        Assert.Equal("LeatherScraps:24:True,FineWood:8:True,Raspberry:16:True", Req(Piece("clan_banner_sollatia_gate")));
        Assert.Equal("LeatherScraps:12:True,FineWood:4:True,Coal:8:True", Req(Piece("clan_banner_odin_wide")));
        // Only the odin shapes are filed under a category for each shape. The sollatia small and
        // eldevel gate banners stay in "Clanbau".
        Assert.Equal(new[] { "Clanbau", "Clanbau", "Banner Klein", "Banner Lang", "Banner Breit", "Banner Tor" },
            new[] { "sollatia_small", "eldevel_gate", "odin_small", "odin_long", "odin_wide", "odin_gate" }.Select(s => Piece("clan_banner_" + s).m_category));
    }

    [Fact]
    public void ThronesKeepTheNativeChairAndSeat()
    {
        var native = PrefabManager.Instance.GetPrefab("piece_throne01");
        // The seat is the native throne's attach point in the prefab's local space. Every clone
        // must put its runtime attach point at this same local position.
        var seat = native.transform.InverseTransformPoint(native.GetComponent<Chair>().m_attachPoint.position);
        var names = new[] { "Raven Mantle|Rabenmantel", "Raven Seat|Rabensitz", "Raven Grove|Rabenhain" };
        for (int i = 0; i < 3; i++)
        {
            // Ids and names share their order, so names[i] is the English and German name of
            // Ids[i].
            var piece = Piece(RavenThroneRegistry.Ids[i]);
            Assert.Equal((native.GetComponent<Piece>().m_comfort, "piece_workbench"), (piece.m_comfort, piece.m_craftingStation.name));
            Assert.Equal(Req(native.GetComponent<Piece>()), Req(piece));
            var sit = piece.GetComponent<Chair>().m_attachPoint;
            Assert.Equal(("attach_sit_runtime", seat), (sit.name, sit.localPosition));
            Assert.Equal(4, piece.GetComponentsInChildren<BoxCollider>(true).Length);
            // Localises the name in English, then in German, and switches back to English on each
            // pass.
            string name = Localization.instance.Localize(piece.m_name);
            Localization.instance.SetLanguage("German");
            name += "|" + Localization.instance.Localize(piece.m_name);
            Localization.instance.SetLanguage("English");
            Assert.Equal(names[i], name);
        }
    }

    [Fact]
    public void AThroneWhoseSeatIsOffIsRefusedAndLogged()
    {
        _ = World.Log;
        var path = Path.GetTempFileName();
        // Copies the bundle to a temp file and replaces the attach_sit JSON in its text, moving
        // the seat from z 0 to z 0.025.
        File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "clanhold_windows"))
            .Replace("{\"name\": \"attach_sit\", \"pos\": [0, 0.5, 0]}", "{\"name\": \"attach_sit\", \"pos\": [0, 0.5, 0.025]}"));
        int before = ManualLogSource.Lines.Count;
        RavenThroneRegistry.Register(AssetBundle.LoadFromFile(path), new ManualLogSource("test"));
        File.Delete(path);
        var log = ManualLogSource.Lines.Skip(before).ToArray();
        // Put the world back: the failed and refused clones shadow the registered thrones by name.
        foreach (var id in RavenThroneRegistry.Ids)
            UnityEngine.Object.Destroy(ZNetScene.instance.m_prefabs.Last(p => p && p.name == id));
        // Exactly three error lines are expected, the first for the moved seat.
        Assert.Equal(3, log.Length);
        Assert.All(log, l => Assert.StartsWith("[Error", l));
        Assert.Contains("Throne geometry attachment differs", log[0]);
        // The two unmoved thrones pass the seat check but are refused as already added in this process.
        Assert.All(log.Skip(1), l => Assert.Contains("Throne registration refused", l));
    }
}

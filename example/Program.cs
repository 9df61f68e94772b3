// The start: boots the stand-in game, has the Chainloader load the plug-in from this folder, fires
// OnVanillaPrefabsAvailable and prints the Hammer piece table by category. -nographics runs headless.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;

StandIn.Boot(args);
Chainloader.LoadPlugins(AppContext.BaseDirectory);
PrefabManager.FireVanillaPrefabsAvailable();
foreach (var category in PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Select(p => p.GetComponent<Piece>()).GroupBy(p => p.m_category))
{
    Console.WriteLine(category.Key + ":");
    foreach (var piece in category)
        Console.WriteLine($"  {piece.name}: {Localization.instance.Localize(piece.m_name)}{(piece.m_icon ? "" : " (no icon)")}");
}

// The start: does the game's part through the stand-ins of stubs/. It loads the plug-in, shows the main menu, then
//   server DIR [PIECE...]  starts the world in DIR as a server, places each PIECE, saves and writes DIR/sync.txt;
//   client DIR SERVERDIR   joins the server whose files are in SERVERDIR;
// prints the Hammer's hearth pieces and quits. The game's config folder is DIR/config.
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Valravex.HearthSizes;

string dir = args[1];
Game.Start(Path.Combine(dir, "config"), typeof(Plugin));
if (args[0] == "server")
{
    if (Game.StartServer(dir))
    {
        PrintHearths();
        foreach (string piece in args[2..].Where(piece => !Game.Place(piece)))
        {
            Console.WriteLine($"{piece} can't be placed.");
        }
        Game.Save();
    }
    else
    {
        Console.WriteLine($"The world file in {dir} can't be read.");
    }
}
else if (Game.Join(args[2]) is string refused)
{
    Console.WriteLine(refused);
}
else
{
    PrintHearths();
    object[] tags = Chainloader.Plugins[0].Config["Hearths", "Variants"].Description.Tags;
    Console.WriteLine($"Variants locked for non-admins: {tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly}");
}
Game.Quit();

static void PrintHearths()
{
    foreach (GameObject prefab in PieceManager.Instance.GetPieceTable("Hammer").m_pieces)
    {
        Piece piece = prefab.GetComponent<Piece>();
        Vector3 scale = prefab.transform.localScale;
        int stone = piece.m_resources.Single(requirement => requirement.m_resItem.name == "Stone").m_amount;
        Console.WriteLine($"{prefab.name}  \"{piece.m_name}\"  {(piece.m_enabled ? "enabled" : "disabled")}  stone {stone}  " +
            $"scale {scale.x:0.###} x {scale.y:0.###} x {scale.z:0.###}");
    }
}

// The start: does the game's part through the stand-in host (loads the mod with the asset roots,
// starts the server and client sides, gives the player a place and the gamemode privilege), then
// reads the player's lines from standard input and prints each result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using StbImageWriteSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

const string Usage = "lines: /command · give hand|left|char N CODE [COUNT] · banner JSON · place X Y Z CODE · use X Y Z · put X Y Z SLOT CODE [COUNT]"
    + " · show · tap TEXT · hold TEXT · key KEY · wait MS · attr KEY VALUE · claim UID · wear · render · info";

// Walks up from the working directory until it finds a folder holding assets/talbemex. At the
// filesystem root GetDirectoryName gives null and the throw ends the search, so the program must
// be started somewhere inside the project.
string root = Directory.GetCurrentDirectory();
while (!Directory.Exists(Path.Combine(root, "assets", "talbemex"))) root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("run from inside the project");
string outDir = Path.Combine(root, "out");
// The host gets the assembly that holds TalbeMex.Garb.GarbSystem and two asset roots: the
// project's assets and the stub assets. Using var disposes it when the program ends.
using var host = new Host(typeof(TalbeMex.Garb.GarbSystem).Assembly, Path.Combine(root, "assets"), Path.Combine(root, "stubs", "assets"));
host.Start();
host.Join(0.5, 1, 0.5, Privilege.gamemode);
Console.WriteLine("Ready. " + Usage);

string line;
// Reads until standard input ends, which is when ReadLine gives null. Blank lines are skipped
// without any reply.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    // Only parse, index and argument errors from a badly typed line are caught and answered with
    // the usage text. Any other exception leaves the loop and ends the program.
    try { Console.WriteLine(Run(line)); }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { Console.WriteLine("Bad argument (" + e.Message + "). " + Usage); }
}

string Run(string line)
{
    // Slash lines go to the host's chat unsplit, so a command's own spaces reach it intact.
    if (line.StartsWith('/'))
    {
        var r = host.Chat(line);
        return (r.Status == Vintagestory.API.Server.EnumCommandStatus.Error ? "Error: " : "") + r.StatusMessage;
    }
    // Words are split on spaces with empty entries dropped, so a[0] is the verb. A missing word
    // raises IndexOutOfRangeException, which the read loop reports as a bad argument.
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Rest rejoins the words from i onward with one space each, so runs of spaces inside banner
    // JSON or tap text shrink to one.
    string Rest(int i) => string.Join(' ', a.Skip(i));
    BlockPos Pos() => new(int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]));
    // An omitted count means 1. For "give hand stick", a has length 3, so Count(3) finds no a[3]
    // and gives 1.
    int Count(int i) => a.Length > i ? int.Parse(a[i]) : 1;
    switch (a[0])
    {
        // The when guards choose the give form by its second word, and any other second word falls
        // through to the unknown-line reply. Character slots take an index N, while both hands
        // pass slot 0.
        case "give" when a[1] == "char":
            return host.Give("char", int.Parse(a[2]), a[3], Count(4)) ? "Given." : "No such item or slot.";
        case "give" when a[1] is "hand" or "left":
            return host.Give(a[1], 0, a[2], Count(3)) ? "Given." : "No such item.";
        case "banner": host.Banner(Rest(1)); return "A banner is in your left hand.";
        case "place": return host.Place(Pos(), a[4]) ? "Placed." : "No such block.";
        // After a successful interaction the reply tells whether the client has any dialog open at
        // all, not which one.
        case "use": return host.Use(Pos()) ? (host.Client.Dialogs.Count > 0 ? "Dialog open." : "Dialog closed.") : "No block there.";
        case "put":
            int moved = host.Put(Pos(), int.Parse(a[4]), a[5], Count(6));
            return moved > 0 ? $"Put {moved}." : "Refused.";
        case "show": return host.Show();
        case "tap": return host.Tap(Rest(1));
        case "hold": return host.Hold(Rest(1));
        case "key":
            if (!host.Key(a[1])) return "No such hotkey.";
            // Whatever the hotkey did, the reply reads character slot 11 of the client player's
            // inventory.
            var worn = host.ClientPlayer.InventoryManager.Character[11].Itemstack;
            return "Pressed. Character slot 11: " + (worn == null ? "empty" : worn.Collectible.Code);
        case "wait": host.Wait(long.Parse(a[1])); return $"Time is {host.Clock} ms.";
        case "attr": host.Attr(a[1], a[2]); return "Set.";
        case "claim": return host.Claim(a[1]) ? "Arms recorded for " + a[1] + "." : "No banner with a design in the left hand.";
        case "info": return host.Info() ?? "Nothing in hand.";
        case "wear":
            var pieces = host.Wear();
            if (pieces == null) return "Nothing wearable in hand.";
            // Each worn piece gets its own wear-CODE.png and its own output line, showing the file
            // and size or "no bitmap".
            return string.Join("\n", pieces.Select(t => t.code + ": " + Png("wear-" + t.code, t.bitmap)));
        case "render":
            var (mesh, textures) = host.Render();
            if (mesh == null) return "No mesh for what is in hand.";
            // Texture PNGs are named after the texture file's name, without its folders or
            // extension.
            return $"{mesh.Faces.Count} faces\n" + string.Join("\n", textures.Select(t => t.loc + ": " + Png("render-" + Path.GetFileNameWithoutExtension(t.loc.Path), t.bitmap)));
    }
    return "Unknown line. " + Usage;
}

// Writes an ARGB bitmap as a PNG under out/ and gives its path.
string Png(string name, BakedBitmap bmp)
{
    // A piece or texture that has no bitmap writes no file.
    if (bmp == null) return "no bitmap";
    Directory.CreateDirectory(outDir);
    // Each int pixel is packed as ARGB and becomes four bytes in RGBA order. For 0x80FF2010 the
    // shifts give R 0xFF, G 0x20, B 0x10 and A 0x80, because each byte cast keeps only the low
    // eight bits.
    var rgba = new byte[bmp.TexturePixels.Length * 4];
    for (int i = 0; i < bmp.TexturePixels.Length; i++)
    {
        int p = bmp.TexturePixels[i];
        rgba[i * 4] = (byte)(p >> 16); rgba[i * 4 + 1] = (byte)(p >> 8); rgba[i * 4 + 2] = (byte)p; rgba[i * 4 + 3] = (byte)(p >> 24);
    }
    string file = Path.Combine(outDir, name + ".png");
    // The stream is disposed when Png returns, after WritePng has written the whole image.
    using var fs = File.Create(file);
    new ImageWriter().WritePng(rgba, bmp.Width, bmp.Height, ColorComponents.RedGreenBlueAlpha, fs);
    return $"{file} ({bmp.Width}x{bmp.Height})";
}

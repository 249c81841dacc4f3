// Stand-in for the maker's heraldry mod (LHHeraldry): colours, banner sizes and a plain painter
// computed from the design (the cloth in layer 0's colour, divisions, ordinaries and charges as
// plain figures), and the mod system that sets the colour and format tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LHHeraldry;

public class SizeDef
{
    public int TexW, TexH, ClothW, ClothH;
    public string[] Arrangements;
    public bool Has(string arrangement) => Arrangements.Contains(arrangement);
}

public class BannerComposer
{
    static readonly Dictionary<string, SizeDef> sizes = new()
    {
        ["s"] = new() { TexW = 16, TexH = 32, ClothW = 4, ClothH = 6, Arrangements = new[] { "single" } },
        ["h"] = new() { TexW = 32, TexH = 32, ClothW = 6, ClothH = 8, Arrangements = new[] { "single", "three" } },
        ["m"] = new() { TexW = 32, TexH = 32, ClothW = 5, ClothH = 8, Arrangements = new[] { "single", "three" } },
        ["l"] = new() { TexW = 32, TexH = 64, ClothW = 6, ClothH = 12, Arrangements = new[] { "single", "three" } },
    };
    readonly BannerPainter painter;
    public BannerComposer(BannerPainter painter) { this.painter = painter; }
    public int[] Compose(BannerDesign d, string size) => painter.Compose(d, size, Size(size));

    public static SizeDef Size(string code) => sizes[code];

    // A named colour or #rrggbb as [r,g,b]; an unknown name gives grey.
    public static int[] Rgb(string color)
    {
        if (color != null && color.StartsWith("#") && color.Length == 7)
            return new[] { Convert.ToInt32(color[1..3], 16), Convert.ToInt32(color[3..5], 16), Convert.ToInt32(color[5..7], 16) };
        return color != null && LHBannersSystem.Colors?.Colors.TryGetValue(color, out var c) == true ? c : new[] { 128, 128, 128 };
    }

    public static int[] SnapAlpha(int[] px)
    {
        for (int i = 0; i < px.Length; i++) px[i] = (px[i] >> 24 & 255) >= 128 ? px[i] | unchecked((int)0xFF000000) : 0;
        return px;
    }

    public static AssetLocation MaskLocation(string path) => new("lhheraldry", "textures/banner/" + path + ".png");

    // Mipmaps are a renderer's part.
    public static void QueueMips(ICoreClientAPI capi, ITextureAtlasAPI atlas, TextureAtlasPosition pos) { }
}

public class BannerPainter
{
    readonly Func<string, (int[], int, int)?> loader;
    public Func<string, int[]> Rgb = BannerComposer.Rgb;
    public Func<string, bool> IsMetal = _ => false;
    // The order the layers are painted in, as layer numbers.
    public List<string> FrameOrder = new() { "0", "1", "2", "3", "4", "5" };
    public BannerPainter(Func<string, (int[], int, int)?> loader) { this.loader = loader; }

    public int[] Compose(BannerDesign d, string size, SizeDef sd)
    {
        int w = sd.ClothW * 4, h = sd.ClothH * 4;
        var px = new int[sd.TexW * sd.TexH];
        foreach (int layer in FrameOrder.Select(int.Parse))
        {
            if (layer != 0 && !d.HasLayer(layer)) continue;
            int[] c = Rgb(d.DrawColor(layer));
            int argb = unchecked((int)0xFF000000) | c[0] << 16 | c[1] << 8 | c[2];
            var mask = layer is 2 or 5 ? loader("charges/" + d.Pattern[layer]) : null;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = d.Mirror ? w - 1 - x : x;
                    if (layer == 0 || (layer is 2 or 5 ? Charge(d, layer, mask, fx, y, w, h) : Covers(d.Pattern[layer], fx, y, w, h)))
                        px[y * sd.TexW + x] = argb;
                }
        }
        return px;
    }

    static bool Covers(string pattern, int x, int y, int w, int h) => pattern switch
    {
        "per-pale" => x >= w / 2,
        "per-fess" => y >= h / 2,
        "chief" => y < h / 4,
        "fess" => y >= h / 3 && y < 2 * h / 3,
        "pale" => x >= w / 3 && x < 2 * w / 3,
        "bend" => Math.Abs(x * h / w - y) < h / 6,
        _ => false
    };

    // Layer 2 sits in the middle, layer 5 in the chief; "three" sets three smaller figures.
    bool Charge(BannerDesign d, int layer, (int[] px, int w, int h)? mask, int x, int y, int w, int h)
    {
        var spots = d.Arrangement == "three"
            ? new[] { (w / 3f, h / 3f), (2 * w / 3f, h / 3f), (w / 2f, 2 * h / 3f) }
            : new[] { (w / 2f, layer == 5 ? h / 6f : h / 2f) };
        float r = (d.Arrangement == "three" ? 0.15f : layer == 5 ? 0.12f : 0.3f) * Math.Min(w, h);
        foreach (var (cx, cy) in spots)
        {
            float dx = (x + 0.5f - cx) / r, dy = (y + 0.5f - cy) / r;
            if (Math.Abs(dx) >= 1 || Math.Abs(dy) >= 1) continue;
            if (mask is { } m) { if ((m.px[(int)((dy + 1) / 2 * m.h) * m.w + (int)((dx + 1) / 2 * m.w)] >> 24 & 255) > 0) return true; continue; }
            if (d.Pattern[layer] switch
            {
                "cross" => Math.Abs(dx) < 0.25f || Math.Abs(dy) < 0.25f,
                "roundel" => dx * dx + dy * dy < 1,
                _ => Math.Abs(dx) + Math.Abs(dy) < 1
            }) return true;
        }
        return false;
    }
}

public class LHBannersSystem : ModSystem
{
    public class ColorTable { public Dictionary<string, int[]> Colors = new(); public HashSet<string> Metals = new(); }
    public class FormatTable { public List<string> FrameOrder = new(); }
    public static ColorTable Colors;
    public static FormatTable Formats;
    public static BannerComposer Composer;

    public override void Start(ICoreAPI api)
    {
        Colors = new ColorTable
        {
            Colors = new()
            {
                ["red"] = new[] { 168, 36, 36 }, ["blue"] = new[] { 42, 74, 154 }, ["green"] = new[] { 46, 122, 52 },
                ["black"] = new[] { 26, 26, 26 }, ["purple"] = new[] { 106, 42, 122 },
                ["gold"] = new[] { 216, 176, 42 }, ["silver"] = new[] { 220, 220, 214 }
            },
            Metals = new() { "gold", "silver" }
        };
        // Divisions and ordinaries under the charges.
        Formats = new FormatTable { FrameOrder = new() { "0", "1", "3", "4", "2", "5" } };
    }

    public override void StartClientSide(ICoreClientAPI api) => Composer = new BannerComposer(new BannerPainter(_ => null));
}

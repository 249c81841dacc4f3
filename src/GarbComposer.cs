/*
 * Turns a garment design into texture pixels. GarbDesign holds cut options, colours and the front
 * and back banners. It reads and writes them in an item's attribute tree, falls back to a
 * collectible's memoized preset, and gives the piece maps to draw plus a key and a hash for the
 * look. GarbComposer.Compose walks each piece map's rectangles and works out every texel's model
 * position. It picks a colour from the region, the field image or the chest charge box. It then
 * cuts or trims the texel by neckline, hole and hem shape, and shades it by the grain texture's
 * red channel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using LHHeraldry;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace TalbeMex.Garb;

// Each composed texel is the grain's shade over its region's colour, punched where
// the garb's own maps say hem/neck/hole.

public static class GarbComposer
{
    public const string Sack = "#a48d63";
    public const float ChestTop = 7.9f;
    public const float ChestBot = 3.3f;
    public const float ChestMidZ = 3f;
    public const float ChestHalfW = 2.6f;

    public struct FieldImage
    {
        public int[] Px;
        public int W, H;
        public int ClothW, ClothH;
        public int[] Charges;
        public int CW;
        public int CClothW, CClothH;
        public int CX0, CY0;
        public int CBoxW, CBoxH;
    }

    /// <summary>
    /// Colours that are missing, invalid or "plain" fall back to Sack. Named colours go to
    /// BannerComposer.Rgb, and hex gives [r,g,b], e.g. "#ff8000" gives [255,128,0].
    /// </summary>
    public static int[] Rgb(string hex)
    {
        hex = GarbDesign.NormColor(hex) ?? Sack;
        if (!hex.StartsWith("#")) return BannerComposer.Rgb(hex);
        return new[]
        {
            Convert.ToInt32(hex.Substring(1, 2), 16),
            Convert.ToInt32(hex.Substring(3, 2), 16),
            Convert.ToInt32(hex.Substring(5, 2), 16)
        };
    }

    // Stable per-texel noise in [-1, 1).
    static float Noise(int x, int y, int s)
    {
        // Hashes the text "x:y:s" by xor-then-multiply per character, with 32-bit wraparound, so
        // the same texel and salt always give the same value.
        uint hash = 2166136261u;
        string key = x + ":" + y + ":" + s;
        foreach (char ch in key)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        return hash / 4294967296f * 2f - 1f;
    }

    public static int[] Compose(GarbMaps maps, string piece, GarbDesign d, int[] grain, int gw, int gh,
        FieldImage? front = null, FieldImage? back = null, int[] fieldColor = null)
    {
        // Throws KeyNotFoundException if piece is not in maps.pieces.
        var map = maps.pieces[piece];
        var fd = maps.field;
        int width = map.w, height = map.h;
        // A grain of another size can't be indexed by rect coordinates, so it is returned copied
        // as is, at its own size.
        if (gw != width || gh != height)
        {
            return (int[])grain.Clone();
        }
        var result = new int[width * height];

        var cache = new Dictionary<string, int[]>();
        // Lengths missing from the field's LEN table use -8.7 as the hem's bottom y.
        float hemBot = fd.LEN.TryGetValue(d["len"], out var len) ? len.bot : -8.7f;
        string hem = d["hem"];
        string neck = d["neck"];

        // A missing trim or edge colour falls back to the field colour. Any other missing key
        // falls back to Sack.
        string Col(string key)
        {
            if (d.Colors.TryGetValue(key, out var c)) return c;
            if (key != "trim" && key != "edge") return Sack;
            return d.Colors.TryGetValue("field", out var f) ? f : Sack;
        }
        int[] C(string key)
        {
            if (cache.TryGetValue(key, out var rgb)) return rgb;
            return cache[key] = Rgb(Col(key));
        }

        // Only a dagged pelerine forces dagged edges on non-hem rects. Every other shoulder choice
        // follows the design's hem.
        string shoulderHem = d["shoulders"] == "pelerine-dagged" ? "dagged" : hem;
        bool trimmed = d.Colors.ContainsKey("trim");
        // The design's own field colour wins, then the caller's fieldColor, then Sack. Trim falls
        // back to this field colour, so untrimmed designs draw no visible trim.
        int[] fieldRgb = d.Colors.ContainsKey("field") ? Rgb(Col("field")) : fieldColor ?? Rgb(Sack);
        int[] trimRgb = trimmed ? Rgb(Col("trim")) : fieldRgb;

        foreach (var r in map.rects)
        {
            var flags = r.fl ?? new GarbMaps.Flags();
            float zA = r.o[2];
            // The rect's far corner is o + (w-1)·di + (h-1)·dj. Each axis range runs from that
            // corner to o and is padded by 0.125 on both sides.
            float zB = r.o[2] + (r.w - 1) * r.di[2] + (r.h - 1) * r.dj[2];
            float zMin = Math.Min(zA, zB) - 0.125f;
            float zMax = Math.Max(zA, zB) + 0.125f;
            float xA = r.o[0];
            float xB = r.o[0] + (r.w - 1) * r.di[0] + (r.h - 1) * r.dj[0];
            float xMin = Math.Min(xA, xB) - 0.125f;
            float xMax = Math.Max(xA, xB) + 0.125f;
            float yMin = Math.Min(r.o[1], r.o[1] + (r.h - 1) * r.dj[1] + (r.w - 1) * r.di[1]) - 0.125f;
            // side is every face but up and down. alongZ is every face but north and south, and
            // decides whether hem distance is measured in z or in x.
            bool side = r.f != "up" && r.f != "down";
            bool alongZ = r.f != "north" && r.f != "south";
            bool body = r.reg == "front" || r.reg == "back";
            FieldImage? image = r.reg == "back" ? back : front;
            // Side faces get shaped edges when the rect is dagged, or when it carries a hem flag
            // and faces west on the front or east on the back.
            bool edged = side && (flags.hem != null && r.f == (r.reg == "front" ? "west" : "east") || flags.dag != 0);
            string edgeStyle = flags.hem != null ? hem : shoulderHem;
            float span = alongZ ? zMax - zMin : xMax - xMin;

            for (int j = 0; j < r.h; j++)
            {
                for (int i = 0; i < r.w; i++)
                {
                    // Assumes the rect lies inside the piece; a rect past the map's width or
                    // height would index out of range.
                    int idx = (r.y + j) * width + r.x + i;
                    int g = grain[idx];
                    // Fixed regions keep the grain texel unchanged, with no colouring, shading or
                    // cutting.
                    if (r.reg == "fixed")
                    {
                        result[idx] = g;
                        continue;
                    }

                    float px = r.o[0] + i * r.di[0] + j * r.dj[0];
                    float py = r.o[1] + i * r.di[1] + j * r.dj[1];
                    float pz = r.o[2] + i * r.di[2] + j * r.dj[2];
                    int[] col;
                    bool trim = false;
                    bool cut = false;

                    if (body)
                    {
                        // The back is mirrored so that both sides read the field image the same
                        // way round. E.g. z0=0, z1=6, pz=1.5 gives u=0.25 on the front and 0.75 on
                        // the back. v runs from 0 at the field top to 1 at the hem bottom.
                        float u = r.reg == "front" ? (pz - fd.z0) / (fd.z1 - fd.z0) : (fd.z1 - pz) / (fd.z1 - fd.z0);
                        float v = (fd.top - py) / (fd.top - hemBot);
                        col = fieldRgb;
                        if (image is FieldImage img && img.Px != null)
                        {
                            // The clamp keeps positions just outside the cloth range, such as the
                            // padded rect edges, on the edge texels.
                            int cx = Math.Clamp((int)(u * img.ClothW), 0, img.ClothW - 1);
                            int cy = Math.Clamp((int)(v * img.ClothH), 0, img.ClothH - 1);
                            int p = img.Px[cy * img.W + cx];
                            // Only a texel with non-zero alpha replaces the field colour;
                            // transparent image pixels leave fieldRgb.
                            if (((p >> 24) & 255) > 0) col = new[] { (p >> 16) & 255, (p >> 8) & 255, p & 255 };

                            if (img.Charges != null && img.CBoxW > 0 && img.CBoxH > 0)
                            {
                                // Fits the charge box into the chest band, from y 3.3 to 7.9,
                                // keeping its aspect ratio. E.g. a box twice as wide as tall gives
                                // halfH 2.3 and halfW 4.6. That is over 2.6, so halfH becomes 1.3,
                                // halfW becomes 2.6, and the band is centred at y 5.6.
                                float halfH = (ChestTop - ChestBot) / 2f;
                                float halfW = halfH * img.CBoxW / img.CBoxH;
                                float midY = (ChestTop + ChestBot) / 2f;
                                if (halfW > ChestHalfW)
                                {
                                    halfH *= ChestHalfW / halfW;
                                    halfW = ChestHalfW;
                                }
                                // As with the field, the back mirrors cu around ChestMidZ.
                                float cu = r.reg == "front"
                                    ? (pz - (ChestMidZ - halfW)) / (2f * halfW)
                                    : (ChestMidZ + halfW - pz) / (2f * halfW);
                                float cv = (midY + halfH - py) / (2f * halfH);
                                if (cu >= 0f && cu < 1f && cv >= 0f && cv < 1f)
                                {
                                    // cu and cv are known to lie in [0,1), so the index stays
                                    // inside the CBoxW×CBoxH window at (CX0, CY0) in the charges
                                    // image, whose row stride is CW.
                                    int q = img.Charges[(img.CY0 + (int)(cv * img.CBoxH)) * img.CW + img.CX0 + (int)(cu * img.CBoxW)];
                                    if (((q >> 24) & 255) > 0) col = new[] { (q >> 16) & 255, (q >> 8) & 255, q & 255 };
                                }
                            }
                        }
                        // With a trim colour, body texels within 0.3 of either z edge of the field
                        // become trim.
                        if (trimmed && (pz - fd.z0 < 0.3f || fd.z1 - pz < 0.3f)) trim = true;
                    }
                    else
                    {
                        // Non-body regions use their own colour key through the cache. Edge
                        // regions always take the field colour and only gain trim below.
                        col = r.reg == "edge" ? fieldRgb : C(r.reg);
                    }

                    if (r.reg == "edge" && trimmed) trim = true;

                    if (flags.neck != null && side)
                    {
                        bool atFront = flags.neck == "front";
                        // The round front neckline is wider, radius 1.75. Collars and back necks
                        // use 1.3.
                        float radius = neck == "collar" ? 1.3f : atFront ? 1.75f : 1.3f;
                        bool Inside(float rr)
                        {
                            // A vee front opens above y 6.6 and widens by 0.62 per unit of height.
                            // rr - radius shifts the vee's sides outward so the same test gives
                            // the trim band. Other necks are a circle centred at y 9.65, z 3.
                            if (neck == "vee" && atFront)
                                return py > 6.6f && Math.Abs(pz - 3f) < (py - 6.6f) * 0.62f + (rr - radius);
                            return (py - 9.65f) * (py - 9.65f) + (pz - 3f) * (pz - 3f) < rr * rr;
                        }
                        // The trim ring is the 0.32 band just outside the cut.
                        if (Inside(radius)) cut = true;
                        else if (trimmed && Inside(radius + 0.32f)) trim = true;
                    }

                    // On up faces with the hole flag, a box in x from 1.3 to 4.7 and z within 1.55
                    // of 3.05 is cut away.
                    if (flags.hole != 0 && r.f == "up" && px > 1.3f && px < 4.7f && Math.Abs(pz - 3.05f) < 1.55f)
                        cut = true;

                    if (edged && !cut)
                    {
                        // rise is height above the rect's padded bottom. along is distance from
                        // its padded start in z or in x.
                        float rise = py - yMin;
                        float along = alongZ ? pz - zMin : px - xMin;
                        if (edgeStyle == "round")
                        {
                            // Rounds both bottom corners. A texel within 1.1 of a corner is cut
                            // when it lies outside the quarter circle of radius 1.1 (1.21 = 1.1²)
                            // centred 1.1 in from that corner.
                            if (rise < 1.1f && along < 1.1f
                                && (along - 1.1f) * (along - 1.1f) + (rise - 1.1f) * (rise - 1.1f) > 1.21f)
                                cut = true;
                            if (rise < 1.1f && along > span - 1.1f
                                && (along - span + 1.1f) * (along - span + 1.1f) + (rise - 1.1f) * (rise - 1.1f) > 1.21f)
                                cut = true;
                        }
                        else if (edgeStyle == "dagged")
                        {
                            // Repeats every 1.36 along the edge, shifted to [-0.68, 0.68); the
                            // double modulo keeps it non-negative for negative along. Cuts outside
                            // a circle of radius 0.68 centred at rise 0.68. E.g. wave 0 keeps the
                            // texel at any rise, while wave -0.68 at rise 0.3 gives 0.4624 +
                            // 0.1444 > 0.4624 and is cut.
                            float wave = (along % 1.36f + 1.36f) % 1.36f - 0.68f;
                            if (rise < 0.68f && wave * wave + (rise - 0.68f) * (rise - 0.68f) > 0.68f * 0.68f) cut = true;
                            else if (rise < 0.98f && trimmed) trim = true;
                        }
                        else if (edgeStyle == "fringe")
                        {
                            if (rise < 0.5f)
                            {
                                // In the bottom 0.5, odd columns and texels whose noise is over
                                // 0.55 are cut. The strands that stay are darkened to 92%.
                                if (i % 2 == 1 || Noise(r.x + i, r.y, 7) > 0.55f) cut = true;
                                else col = new[] { (int)(col[0] * 0.92f), (int)(col[1] * 0.92f), (int)(col[2] * 0.92f) };
                            }
                        }

                        // Other styles get a trim strip of height 0.38 above the bottom, raised by
                        // 0.5 for fringe so it sits above the strands. Dagged edges only trim
                        // within their 0.98 band.
                        if (!cut && edgeStyle != "dagged" && (flags.trimB != 0 || flags.hem != null) && trimmed
                            && rise < 0.38f + (edgeStyle == "fringe" ? 0.5f : 0f))
                            trim = true;
                    }

                    if (cut)
                    {
                        // Zero is fully transparent, so cut texels vanish from the texture.
                        result[idx] = 0;
                    }
                    else
                    {
                        if (trim) col = trimRgb;
                        // Shade is the grain's red channel over 160. E.g. red 160 leaves the
                        // colour as is, and red 200 scales it by 1.25, with each channel capped at
                        // 255.
                        float shade = ((g >> 16) & 255) / 160f;
                        int cr = Math.Min(255, (int)Math.Round(col[0] * shade));
                        int cg = Math.Min(255, (int)Math.Round(col[1] * shade));
                        int cb = Math.Min(255, (int)Math.Round(col[2] * shade));
                        // The result is always opaque ARGB, with alpha 255 and the shaded RGB.
                        result[idx] = unchecked((int)0xFF000000) | cr << 16 | cg << 8 | cb;
                    }
                }
            }
        }
        return result;
    }
}

public class GarbDesign
{
    public const string AttrKey = "lhgarb";

    public static readonly Dictionary<string, string[]> Options = new()
    {
        ["len"] = new[] { "knee", "short", "long" },
        ["tier"] = new[] { "none", "under", "split" },
        ["belt"] = new[] { "leather", "none", "rope", "sash" },
        ["shoulders"] = new[] { "none", "caps", "pelerine", "pelerine-dagged" },
        ["sleeves"] = new[] { "none", "short", "elbow", "hanging" },
        ["sides"] = new[] { "open", "laced", "closed" },
        ["neck"] = new[] { "round", "vee", "collar" },
        ["hem"] = new[] { "straight", "round", "dagged", "fringe" }
    };
    public static readonly string[] ColorKeys = { "field", "trim", "shoulders", "sleeves", "tier", "sash" };

    public readonly Dictionary<string, string> Cut = new();    // key -> option (absent = first option)
    public readonly Dictionary<string, string> Colors = new(); // colour key -> named or "#rrggbb" colour

    public BannerDesign Front;
    public bool BackOwn;
    public BannerDesign Back;
    /// <summary>
    /// When the back has no banner of its own, it shows the front banner.
    /// </summary>
    public BannerDesign BackDrawn => BackOwn ? Back : Front;

    /// <summary>
    /// Keys not set in Cut read as their first option. An unknown key throws KeyNotFoundException.
    /// </summary>
    public string this[string key] => Cut.TryGetValue(key, out var v) ? v : Options[key][0];

    /// <summary>
    /// Weak keys let cached presets go away with their collectibles.
    /// </summary>
    static readonly ConditionalWeakTable<CollectibleObject, TreeAttribute> defaults = new();

    // The collectible's garbDefault preset as a tree, memoized; "none" marks a
    // collectible without one.
    public static TreeAttribute DefaultOf(CollectibleObject c)
    {
        if (c == null) return null;
        if (defaults.TryGetValue(c, out var preset))
            return preset.HasAttribute("none") ? null : preset;
        var j = c.Attributes?["garbDefault"];
        if (j?.Exists == true && j.Token is Newtonsoft.Json.Linq.JObject jo)
            preset = GarbSystem.FromPreset(jo, null).ToTree();
        else { preset = new TreeAttribute(); preset.SetBool("none", true); }
        defaults.AddOrUpdate(c, preset);
        return preset.HasAttribute("none") ? null : preset;
    }

    public static GarbDesign FromStack(ItemStack stack)
    {
        // The stack's own design tree wins over the collectible's preset. With neither, the design
        // is empty and every option is its first.
        if (stack?.Attributes?[AttrKey] is ITreeAttribute t) return FromTree(t);
        var def = DefaultOf(stack?.Collectible);
        return def == null ? new GarbDesign() : FromTree(def);
    }

    public static GarbDesign FromTree(ITreeAttribute t)
    {
        var d = new GarbDesign();
        if (t == null) return d;
        foreach (var (key, o) in Options)
        {
            var v = t.GetString(key);
            // Unknown keys and values not in the option list are dropped without error.
            if (v != null && Array.Exists(o, x => x == v)) d.Cut[key] = v;
        }
        if (t["c"] is ITreeAttribute c)
            foreach (var key in ColorKeys)
            {
                var v = NormColor(c.GetString(key));
                if (v != null) d.Colors[key] = v;
            }
        // A front tree without an lhbanner subtree leaves Front null.
        if (t["front"] is ITreeAttribute f && f["lhbanner"] is ITreeAttribute)
            d.Front = BannerDesign.FromTree(f);
        if (t["back"] is ITreeAttribute b)
        {
            // Any back tree marks the back as its own. Without a banner it is a plain back rather
            // than a copy of the front.
            d.BackOwn = true;
            if (b["lhbanner"] is ITreeAttribute) d.Back = BannerDesign.FromTree(b);
        }
        return d;
    }

    // "plain" is the absent form: it normalises to null rather than a stored colour.
    public static string NormColor(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        s = s.Trim().ToLowerInvariant();
        if (s == "plain") return null;
        // Named banner colours are kept by name. Anything else must be six hex digits with an
        // optional '#', e.g. "A48D63" becomes "#a48d63".
        if (LHBannersSystem.Colors?.Colors?.ContainsKey(s) == true) return s;
        if (!s.StartsWith("#")) s = "#" + s;
        if (s.Length != 7) return null;
        for (int i = 1; i < 7; i++)
            if (!Uri.IsHexDigit(s[i])) return null;
        return s;
    }

    public TreeAttribute ToTree()
    {
        var tree = new TreeAttribute();
        foreach (var (key, value) in Cut)
            if (value != Options[key][0]) tree.SetString(key, value);
        if (Colors.Count > 0)
        {
            var c = new TreeAttribute();
            foreach (var (key, value) in Colors) c.SetString(key, value);
            tree["c"] = c;
        }
        if (Front != null)
        {
            var f = new TreeAttribute();
            Front.ToTree(f);
            tree["front"] = f;
        }
        if (BackOwn)
        {
            var b = new TreeAttribute();
            if (Back != null) Back.ToTree(b);
            else b.SetBool("plain", true);
            tree["back"] = b;
        }
        return tree;
    }

    public void WriteTo(ItemStack stack)
    {
        var tree = ToTree();
        // An empty design on a collectible without a preset needs no attribute, since FromStack
        // rebuilds the same empty design.
        if (tree.Count == 0 && DefaultOf(stack.Collectible) == null)
        {
            stack.Attributes.RemoveAttribute(AttrKey);
            return;
        }
        // With a preset, an empty tree is still written, carrying the "own" marker, so FromStack
        // reads the stack's tree instead of falling back to the preset.
        if (tree.Count == 0) tree.SetBool("own", true);
        stack.Attributes[AttrKey] = tree;
    }

    public string Key
    {
        get
        {
            var sb = new StringBuilder();
            // Lists every option, including defaults, in Options order, with "-" for absent
            // colours. Designs that look the same therefore get the same key.
            foreach (var key in Options.Keys) sb.Append(this[key]).Append('|');
            foreach (var key in ColorKeys) sb.Append(Colors.TryGetValue(key, out var v) ? v : "-").Append('|');
            sb.Append(Front?.TexKey ?? "-").Append('|');
            // "=" means the back repeats the front. "-" means a back of its own with no banner.
            sb.Append(BackOwn ? (Back?.TexKey ?? "-") : "=");
            return sb.ToString();
        }
    }

    public string Hash
    {
        get
        {
            // The same xor-then-multiply hash as Noise, applied to Key and written as 8 hex digits.
            uint hash = 2166136261u;
            foreach (char ch in Key)
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            return hash.ToString("x8");
        }
    }

    public List<string> Pieces()
    {
        // E.g. len "long" and tier "split" give "body-long-split", and tier "none" gives
        // "body-long".
        var list = new List<string> { "body-" + this["len"] + (this["tier"] == "none" ? "" : "-" + this["tier"]) };
        if (this["belt"] != "none") list.Add("belt-" + this["belt"]);
        // Both pelerine options use the same piece; Compose makes the dagged one's edges dagged.
        if (this["shoulders"] != "none") list.Add(this["shoulders"] == "caps" ? "shoulders-caps" : "shoulders-pelerine");
        if (this["sleeves"] != "none") list.Add("sleeves-" + this["sleeves"]);
        if (this["sides"] != "open") list.Add("sides-" + this["sides"]);
        if (this["neck"] == "collar") list.Add("collar");
        return list;
    }

    public bool Set(string key, string value)
    {
        if (Options.TryGetValue(key, out var opts))
        {
            if (!Array.Exists(opts, x => x == value)) return false;
            Cut[key] = value;
            return true;
        }
        if (key.StartsWith("c."))
        {
            string ck = key.Substring(2);
            if (!Array.Exists(ColorKeys, x => x == ck)) return false;
            // These words clear the colour, so the piece falls back to its default colour when
            // drawn.
            if (value == "-" || value == "none" || value == "plain")
            {
                Colors.Remove(ck);
                return true;
            }
            var norm = NormColor(value);
            if (norm == null) return false;
            Colors[ck] = norm;
            return true;
        }
        // Only clearing the front works here; any other value falls through and returns false.
        if (key == "front" && (value == "none" || value == "-"))
        {
            Front = null;
            return true;
        }
        if (key == "back")
        {
            // "same" makes the back show the front again, while "none", "plain" or "-" give a back
            // of its own with no banner.
            if (value == "same")
            {
                BackOwn = false;
                Back = null;
                return true;
            }
            if (value == "none" || value == "plain" || value == "-")
            {
                BackOwn = true;
                Back = null;
                return true;
            }
        }
        // Unknown keys and unaccepted values return false and leave the design unchanged.
        return false;
    }
}

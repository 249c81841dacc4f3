// GarbComposer's pixels on the real piece map with a flat grain, PaintField, FemaleSize and Assemble.
using System;
using System.IO;
using System.Linq;
using LHHeraldry;
using Newtonsoft.Json;
using TalbeMex.Garb;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Xunit;
using Img = TalbeMex.Garb.GarbComposer.FieldImage;

namespace TalbeMex.Tests;

/// <summary>
/// Checks the composer's texels on the real piece map against a uniform grain, so that each
/// expected colour can be worked out by hand. It also covers PaintField, FemaleSize and Assemble.
/// </summary>
public class ComposerTests : Bench
{
    /// <summary>
    /// Read once from the mod's garb-tabard.json under Root, so every rect offset and piece size
    /// below comes from that file, and editing it moves the texels these tests expect.
    /// </summary>
    static readonly GarbMaps Maps = JsonConvert.DeserializeObject<GarbMaps>(File.ReadAllText(Path.Combine(Root, "assets", "talbemex", "config", "garb-tabard.json")));
    /// <summary>
    /// Indices into a piece's rects array, used below as back, front and top.
    /// </summary>
    const int BackR = 0, FrontR = 1, TopR = 2;
    /// <summary>
    /// Every texel gets the same opaque ARGB value: red in bits 16–23 and 0x40 in green and blue.
    /// The default red 160 gives 0xFFA04040. The unchecked cast is needed because 0xFF000000 is
    /// above int.MaxValue.
    /// </summary>
    static int[] Grain(string piece, int red = 160) => Enumerable.Repeat(unchecked((int)0xFF000000) | red << 16 | 0x4040, Maps.pieces[piece].w * Maps.pieces[piece].h).ToArray();

    /// <summary>
    /// Passes the piece's own width and height, so the grain exactly fills the piece's texture.
    /// </summary>
    static int[] Compose(string spec, string piece = "body-knee", Img? front = null, Img? back = null, int[] fieldColor = null, int red = 160)
        => GarbComposer.Compose(Maps, piece, D(spec), Grain(piece, red), Maps.pieces[piece].w, Maps.pieces[piece].h, front, back, fieldColor);

    // A texel of a piece's rect as "rrggbb", "-" when cut away.
    static string Tx(int[] px, int rect, int i, int j, string piece = "body-knee")
    {
        var r = Maps.pieces[piece].rects[rect];
        // The index is row-major over the whole piece texture. For a 32-wide piece, a rect at
        // (0,0) and texel i=5, j=20 read index 20*32+5 = 645.
        int v = px[(r.y + j) * Maps.pieces[piece].w + r.x + i];
        // Only an exact 0 counts as cut. Any other alpha below 255 returns "alpha", so a
        // half-transparent texel fails both the cut check and the colour check.
        return v == 0 ? "-" : (v >> 24 & 255) != 255 ? "alpha" : (v & 0xFFFFFF).ToString("x6");
    }

    /// <summary>
    /// Each row gives a spec, a rect, a texel and whether that texel must be cleared. Round cuts
    /// (5,0) and (3,1) but leaves (5,4). Vee reaches (5,4) and (4,3) but not (3,4). Collar leaves
    /// (3,1). With an empty spec, the top rect still loses (2,5) but keeps (0,5), (7,5) and (2,9).
    /// </summary>
    [Theory]
    [InlineData("neck=round", FrontR, 5, 0, true)]
    [InlineData("neck=round", FrontR, 5, 4, false)]
    [InlineData("neck=vee", FrontR, 5, 4, true)]
    [InlineData("neck=vee", FrontR, 3, 4, false)]
    [InlineData("neck=vee", FrontR, 4, 3, true)]
    [InlineData("neck=round", FrontR, 3, 1, true)]
    [InlineData("neck=collar", FrontR, 3, 1, false)]
    [InlineData("neck=round", BackR, 6, 0, true)]
    [InlineData("neck=round", BackR, 8, 1, false)]
    [InlineData("", TopR, 2, 5, true)]
    [InlineData("", TopR, 0, 5, false)]
    [InlineData("", TopR, 7, 5, false)]
    [InlineData("", TopR, 2, 9, false)]
    public void NeckAndArmHoleCuts(string spec, int rect, int i, int j, bool cut)
        => Assert.Equal(cut, Tx(Compose(spec), rect, i, j) == "-");

    /// <summary>
    /// On the bottom row 36, straight keeps the corner (0,36). Round clears both corners but not
    /// (2,36). Dagged clears (2,36) but not (1,36). Fringe clears x=3 and x=8 but not x=4, and
    /// leaves row 35 alone. Round does not touch the top rect. On the pelerine piece, either the
    /// dagged shoulder word or hem=dagged clears (0,8).
    /// </summary>
    [Theory]
    [InlineData("hem=straight", FrontR, 0, 36, false)]
    [InlineData("hem=round", FrontR, 0, 36, true)]
    [InlineData("hem=round", FrontR, 11, 36, true)]
    [InlineData("hem=round", FrontR, 2, 36, false)]
    [InlineData("hem=round", BackR, 0, 36, true)]
    [InlineData("hem=round", TopR, 0, 11, false)]
    [InlineData("hem=dagged", FrontR, 2, 36, true)]
    [InlineData("hem=dagged", FrontR, 1, 36, false)]
    [InlineData("hem=fringe", FrontR, 3, 36, true)]
    [InlineData("hem=fringe", FrontR, 8, 36, true)]
    [InlineData("hem=fringe", FrontR, 4, 36, false)]
    [InlineData("hem=fringe", FrontR, 1, 35, false)]
    [InlineData("shoulders=pelerine", 0, 0, 8, false, "shoulders-pelerine")]
    [InlineData("shoulders=pelerine-dagged", 0, 0, 8, true, "shoulders-pelerine")]
    [InlineData("shoulders=pelerine hem=dagged", 0, 0, 8, true, "shoulders-pelerine")]
    public void HemShapesCutTheBottomEdge(string spec, int rect, int i, int j, bool cut, string piece = "body-knee")
        => Assert.Equal(cut, Tx(Compose(spec, piece), rect, i, j, piece) == "-");

    /// <summary>
    /// Trim shows on the side columns 0 and 11, on row 0 and on the bottom row 36, but not at
    /// (5,20) or (5,35). With fringe or dagged it also takes the row-35 texels just above the cut
    /// teeth.
    /// </summary>
    [Theory]
    [InlineData("straight", FrontR, 0, 20, true)]
    [InlineData("straight", FrontR, 11, 20, true)]
    [InlineData("straight", FrontR, 5, 20, false)]
    [InlineData("straight", FrontR, 2, 0, true)]
    [InlineData("straight", FrontR, 5, 36, true)]
    [InlineData("straight", FrontR, 5, 35, false)]
    [InlineData("fringe", FrontR, 4, 35, true)]
    [InlineData("dagged", FrontR, 1, 35, true)]
    [InlineData("straight", FrontR, 1, 35, false)]
    public void TrimRunsAlongEdgesNeckAndHem(string hem, int rect, int i, int j, bool trim)
    {
        Assert.Equal(trim ? "00a000" : "a00000", Tx(Compose("c.field=#a00000 c.trim=#00a000 hem=" + hem), rect, i, j));
        // With no c.trim, the same texels keep the field colour, so no border colour is painted at
        // all.
        Assert.Equal("a00000", Tx(Compose("c.field=#a00000 hem=" + hem), rect, i, j));
    }

    [Fact]
    public void RegionsTakeTheirOwnColourAndTheGrainsShade()
    {
        int[] blue = { 0, 0, 255 };
        // With no c.field, the fieldColor argument supplies the field.
        Assert.Equal("0000ff", Tx(Compose("", fieldColor: blue), FrontR, 5, 20));
        // An explicit c.field wins over fieldColor.
        Assert.Equal("a00000", Tx(Compose("c.field=#a00000", fieldColor: blue), FrontR, 5, 20));
        // Sleeves do not take the field colour and fall back to Sack. Its first character is
        // dropped to match Tx's six-digit form.
        Assert.Equal(GarbComposer.Sack[1..], Tx(Compose("c.field=#a00000", "sleeves-short"), 0, 2, 2, "sleeves-short"));
        Assert.Equal("00a000", Tx(Compose("c.sleeves=#00a000", "sleeves-short"), 0, 2, 2, "sleeves-short"));
        // The closed sides ignore c.sash but take c.trim. With neither set, they take fieldColor,
        // as the next two lines show.
        Assert.Equal("a00000", Tx(Compose("c.field=#a00000 c.sash=#00a000", "sides-closed"), 0, 3, 3, "sides-closed"));
        Assert.Equal("00a000", Tx(Compose("c.field=#a00000 c.trim=#00a000", "sides-closed"), 0, 3, 3, "sides-closed"));
        Assert.Equal("0000ff", Tx(Compose("", "sides-closed", fieldColor: blue), 0, 3, 3, "sides-closed"));
        // This fringe texel survives the cut (see the hem rows) but comes out darker than the
        // plain field.
        Assert.Equal("930000", Tx(Compose("c.field=#a00000 hem=fringe"), FrontR, 4, 36));
        // The belt's rect 1 keeps the grain's a04040 unchanged despite c.field.
        Assert.Equal("a04040", Tx(Compose("c.field=#a00000", "belt-leather"), 1, 3, 1, "belt-leather"));
        // The colour is scaled by the grain's red over 160 and clamped. 0xa0*200/160 = 0xc8, 0x40
        // becomes 0x50, and 0xe0 would become 280 and clamps to 0xff.
        Assert.Equal("c8ff50", Tx(Compose("c.field=#a0e040", red: 200), FrontR, 5, 20));
        // A width and height that don't match the piece's texture return the input pixels
        // unchanged.
        Assert.Equal(new[] { 7, 8, 9 }, GarbComposer.Compose(Maps, "body-knee", D(""), new[] { 7, 8, 9 }, 3, 1));
    }

    [Fact]
    public void FieldAndChargesAreReadMirroredOnTheBack()
    {
        // Field pixels: index 0 is top-left and index 2 is bottom-left, and the right column is 0.
        // The charge box is 2x1: c0c000, then 00c0c0. Their alpha of 0x7F still comes out opaque.
        var img = new Img { Px = new[] { 0x7F0000C0, 0, 0x7F00C000, 0 }, W = 2, H = 2, ClothW = 2, ClothH = 2,
            Charges = new[] { 0x7FC0C000, 0x7F00C0C0 }, CW = 2, CBoxW = 2, CBoxH = 1 };
        var px = Compose("c.field=#a00000", front: img, back: img);
        var at = new[] { (FrontR, 1, 4), (FrontR, 1, 20), (FrontR, 10, 4), (BackR, 1, 4), (BackR, 10, 4), (FrontR, 1, 10), (FrontR, 10, 10), (BackR, 1, 10) };
        // A 0 field texel leaves the c.field colour. The back rect shows, at i=1, the same
        // left-hand field and charge texels as the front.
        Assert.Equal("0000c0 00c000 a00000 0000c0 a00000 c0c000 00c0c0 c0c000", string.Join(" ", at.Select(t => Tx(px, t.Item1, t.Item2, t.Item3))));
        // Without a back image, the back keeps the plain field.
        Assert.Equal("a00000", Tx(Compose("c.field=#a00000", front: img), BackR, 1, 4));
    }

    /// <summary>
    /// The box is scaled to fit the chest keeping its shape. A 1x1 box reaches (5,12) and (1,10)
    /// but not (5,20) or (0,10). A 2x1 box is shallower and misses (5,12) but covers (5,10). A 1x2
    /// box is narrower and misses (2,10) but covers (4,10).
    /// </summary>
    [Theory]
    [InlineData(1, 1, 5, 12, true)]
    [InlineData(2, 1, 5, 12, false)]
    [InlineData(2, 1, 5, 10, true)]
    [InlineData(1, 1, 5, 20, false)]
    [InlineData(1, 1, 1, 10, true)]
    [InlineData(1, 1, 0, 10, false)]
    [InlineData(1, 2, 2, 10, false)]
    [InlineData(1, 2, 4, 10, true)]
    public void ChargeBoxFitsTheChestKeepingItsShape(int boxW, int boxH, int i, int j, bool charged)
    {
        // CW=2 makes the four charge values a 2x2 grid, of which the box selects boxW by boxH.
        var img = new Img { Px = new int[1], W = 1, H = 1, ClothW = 1, ClothH = 1, Charges = Enumerable.Repeat(0x7FC0C000, 4).ToArray(), CW = 2, CBoxW = boxW, CBoxH = boxH };
        Assert.Equal(charged ? "c0c000" : "a00000", Tx(Compose("c.field=#a00000", front: img), FrontR, i, j));
    }

    [Theory]
    [InlineData(2, "single", 16, 2, 6, 12, 12)]
    [InlineData(5, "single", 16, 5, 1, 6, 6)]
    [InlineData(2, "three", 32, 3, 6, 18, 20)]
    public void PaintFieldCropsTheChargesToTheirBox(int layer, string arrangement, int cw, int x0, int y0, int w, int h)
    {
        // A single charge on layer 2 or 5, or three of them, is cropped to the box given in the
        // row. The box's top-left texel is still transparent.
        var bd = new BannerDesign { Arrangement = arrangement };
        bd.Color[0] = "#0000ff";
        bd.Pattern[layer] = "roundel";
        bd.Color[layer] = "#ff0000";
        var img = GarbSystem.PaintField(new BannerPainter(_ => null), bd, "knee");
        Assert.Equal((cw, x0, y0, w, h), (img.CW, img.CX0, img.CY0, img.CBoxW, img.CBoxH));
        Assert.Contains(unchecked((int)0xFFFF0000), img.Charges);
        Assert.Equal(0, img.Charges[y0 * cw + x0]);
        // The first 24 field pixels are all the opaque blue of Color[0].
        Assert.All(img.Px.Take(24), p => Assert.Equal(unchecked((int)0xFF0000FF), p));
    }

    /// <summary>
    /// Without a charge, Charges stays null. The image is 32 wide and 32 or 64 high, with cloth of
    /// 20x32 or 24x48. The per-pale field runs from blue at Px[0] to red at Px[clothW-1].
    /// </summary>
    [Theory]
    [InlineData("short", 32, 32, 20, 32)]
    [InlineData("knee", 32, 64, 24, 48)]
    public void PaintFieldWithoutChargesIsTheFieldAtTheCutsSize(string len, int w, int h, int clothW, int clothH)
    {
        var bd = new BannerDesign();
        bd.Color[0] = "#0000ff";
        bd.Pattern[1] = "per-pale";
        bd.Color[1] = "#ff0000";
        var img = GarbSystem.PaintField(new BannerPainter(_ => null), bd, len);
        Assert.Equal((w, h, clothW, clothH, null), (img.W, img.H, img.ClothW, img.ClothH, img.Charges));
        Assert.Equal((unchecked((int)0xFF0000FF), unchecked((int)0xFFFF0000)), (img.Px[0], img.Px[clothW - 1]));
    }

    /// <summary>
    /// The shape path is compared without case. A trailing _s or _l gives s or l, and plain fseraph
    /// gives m. A female shape beats the attribute. On a plain seraph shape, a "model" attribute is
    /// read at the top level or one tree deep, but not two deep. With neither, the result is null.
    /// </summary>
    [Theory]
    [InlineData("game:entity/humanoid/fseraph_s", null, "s")]
    [InlineData("game:entity/humanoid/FSeraph_L", null, "l")]
    [InlineData("game:entity/humanoid/fseraph", null, "m")]
    [InlineData("game:entity/humanoid/fseraph_l", "fseraph_s", "l")]
    [InlineData("game:entity/humanoid/seraph", "fseraph_s", "s")]
    [InlineData("game:entity/humanoid/seraph", "skin/fseraph_l", "l")]
    [InlineData("game:entity/humanoid/seraph", "a/b/fseraph_l", null)]
    [InlineData("game:entity/humanoid/seraph", null, null)]
    public void FemaleSizeReadsTheShapeThenWatchedAttributes(string shape, string attr, string size)
    {
        // Only the client shape's base location is set on the entity.
        var e = new Entity { Properties = new() { Client = new() { Shape = new() { Base = new AssetLocation(shape) } } } };
        if (attr != null)
        {
            // A path such as "skin/fseraph_l" builds WatchedAttributes["skin"] and stores
            // "fseraph_l" under "model" inside it.
            var parts = attr.Split('/');
            ITreeAttribute t = e.WatchedAttributes;
            foreach (var p in parts[..^1]) { var n = new TreeAttribute(); t[p] = n; t = n; }
            t.SetString("model", parts[^1]);
        }
        Assert.Equal(size, GarbSystem.FemaleSize(e));
    }

    /// <summary>
    /// For size s, no size and size m, the same three pieces come back. Texture keys are the
    /// design's codes and values are the callback's locations. The body is 32x37. The set of face
    /// textures used across all elements is exactly the set of codes.
    /// </summary>
    [Fact]
    public void AssembleRenamesEachPiecesTextureAndLeavesTheCachedPieceIntact()
    {
        var sys = host.Client.ModLoader.GetModSystem<GarbSystem>();
        foreach (var (d, size) in new[] { (D("sleeves=short"), "s"), (D("sleeves=short c.field=red"), null), (D("sleeves=short hem=round"), "m") })
        {
            var s = sys.Assemble(d, p => new AssetLocation("test", p), out var pieces, size);
            Assert.Equal(new[] { "body-knee", "belt-leather", "sleeves-short" }, pieces);
            var codes = pieces.Select(p => GarbSystem.CodeOf(p, d)).ToList();
            Assert.Equal(codes, s.Textures.Keys);
            Assert.Equal(pieces.Select(p => new AssetLocation("test", p)), s.Textures.Values);
            Assert.Equal(new[] { 32, 37 }, s.TextureSizes[codes[0]]);
            // WalkRecursive visits each element and its children, and null faces are skipped.
            var used = s.Elements.SelectMany(e => { var l = new System.Collections.Generic.List<string>(); e.WalkRecursive(x => l.AddRange(x.FacesResolved.Where(f => f != null).Select(f => f.Texture))); return l; }).Distinct();
            Assert.Equal(codes.OrderBy(c => c), used.OrderBy(c => c));
        }
    }

    /// <summary>
    /// The arms are worn front only, with closed sides and a plain back.
    /// </summary>
    [Fact]
    public void WornArmsPaintTheFieldChargeAndTheArmsColourOnPlainParts()
    {
        host.Give("hand", 0, "talbemex:tabard");
        host.Chat("/lhgarb reset");
        host.Banner(Herald);
        host.Chat("/lhgarb front=offhand sides=closed back=none");
        var worn = host.Wear();
        // Sorts a colour by which channels dominate. For example, c8a040 gives r 200, g 160, b 64:
        // b is not above r, g is above 2b and 2g is above r, so it is "gold".
        static string Tone(string hex)
        {
            int p = Convert.ToInt32(hex, 16), r = p >> 16 & 255, g = p >> 8 & 255, b = p & 255;
            return b > r ? "blue" : g > 2 * b && 2 * g > r ? "gold" : r > 2 * g ? "red" : "other";
        }
        var body = worn[0].bitmap.TexturePixels;
        // Per-pale shows blue on the left and red on the right, and the cross gives gold at the
        // chest. The plain back takes the arms' blue.
        Assert.Equal(("blue", "red", "gold", "blue"), (Tone(Tx(body, FrontR, 1, 20)), Tone(Tx(body, FrontR, 10, 20)), Tone(Tx(body, FrontR, 5, 8)), Tone(Tx(body, BackR, 5, 20))));
        // worn[2] is the closed sides piece, which also takes the arms' blue.
        Assert.Equal("blue", Tone(Tx(worn[2].bitmap.TexturePixels, 0, 3, 3, "sides-closed")));
    }

    [Fact]
    public void AFemaleWearerGetsTheSizedPieceWhereOneExists()
    {
        // A second host with tests/data added, disposed at the end of the test by `using`.
        using var h = new GameHost.Host(typeof(GarbSystem).Assembly, Path.Combine(Root, "tests", "data"), Path.Combine(Root, "assets"), Path.Combine(Root, "stubs", "assets"));
        h.Start();
        h.Give("hand", 0, "talbemex:tabard");
        var stack = h.ClientPlayer.InventoryManager.ActiveHotbarSlot.Itemstack;
        string Names() => string.Join(" ", ((ItemTailoredGarb)stack.Collectible).GetShape(stack, h.ClientPlayer.Entity, "worn-").Elements.Select(e => e.Name));
        Assert.Equal("lhgarb-body lhgarb-belt-leather", Names());
        h.Attr("skin", "fseraph_s");
        // After a small female model is set, the body is swapped for its -s piece, while the belt
        // keeps its unsized piece.
        Assert.Equal("lhgarb-body-s lhgarb-belt-leather", Names());
    }
}

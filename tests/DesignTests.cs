// GarbDesign's tree form, words, colours and key; piece codes; presets.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TalbeMex.Garb;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Xunit;

namespace TalbeMex.Tests;

/// <summary>
/// Covers reading and writing a design's tree form, chat words, colour normalising, the look key,
/// piece codes and presets.
/// </summary>
public class DesignTests : Bench
{
    /// <summary>
    /// Prints sleeves, the field colour, the front's first colour and the back. The back shows
    /// "same" unless BackOwn is set, and then the back's first colour or "plain" when Back is null.
    /// </summary>
    static string Summary(GarbDesign d) => $"{d["sleeves"]} {d.Colors.GetValueOrDefault("field", "-")} {d.Front?.Color[0] ?? "-"} {(d.BackOwn ? d.Back?.Color[0] ?? "plain" : "same")}";

    [Fact]
    public void FromTreeKeepsKnownValuesOnly()
    {
        // "long" is kept for len. "huge" sleeves fall back to none, and a cape word is dropped.
        // Only the field colour survives, normalised. An empty front tree gives no front arms, and
        // a plain back tree gives an own back with no arms.
        var t = new TreeAttribute();
        t.SetString("len", "long");
        t.SetString("sleeves", "huge");
        t.SetString("cape", "long");
        var c = new TreeAttribute();
        c.SetString("field", "AA1111");
        c.SetString("trim", "nonsense");
        c.SetString("cape", "red");
        c.SetString("sash", "plain");
        t["c"] = c;
        t["front"] = new TreeAttribute();
        var b = new TreeAttribute();
        b.SetBool("plain", true);
        t["back"] = b;
        var d = GarbDesign.FromTree(t);
        Assert.Equal(("long", "none"), (d["len"], d["sleeves"]));
        Assert.Equal(new Dictionary<string, string> { ["field"] = "#aa1111" }, d.Colors);
        Assert.Equal("none #aa1111 - plain", Summary(d));
    }

    [Theory]
    [InlineData("len=knee sleeves=short c.trim=gold back=none", Herald, false)]
    [InlineData("hem=fringe c.field=#102030", null, false)]
    [InlineData("neck=vee", Reds, true)]
    public void ToTreeOmitsDefaultsAndRoundTrips(string spec, string front, bool ownArms)
    {
        // Row 1 includes the default len=knee and back=none, which must yield no "len" but a plain
        // "back".
        var d = D(spec, front);
        if (ownArms) (d.BackOwn, d.Back) = (true, Arms(Herald));
        var t = d.ToTree();
        Assert.False(t.HasAttribute("len"));
        Assert.Equal(d.BackOwn, t.HasAttribute("back"));
        // A missing "back" casts to null, so the right side is false.
        Assert.Equal(d.BackOwn && d.Back == null, ((ITreeAttribute)t["back"])?.GetBool("plain") == true);
        Assert.Equal(d.Key, GarbDesign.FromTree(t).Key);
    }

    [Fact]
    public void WriteToMarksAnEmptyDesignOnlyWhereThereIsAPreset()
    {
        // The tabard reads its preset until an empty design is written with "own" set. Plain linen
        // has no preset, so an empty design removes the attribute.
        var tabard = new ItemStack(host.Server.WorldImpl.GetItem(new("talbemex:tabard")));
        Assert.Equal("none #6b2020 - same", Summary(GarbDesign.FromStack(tabard)));
        new GarbDesign().WriteTo(tabard);
        Assert.True(((ITreeAttribute)tabard.Attributes["lhgarb"]).GetBool("own"));
        Assert.Equal(new GarbDesign().Key, GarbDesign.FromStack(tabard).Key);
        var linen = new ItemStack(host.Server.WorldImpl.GetItem(new("game:linen-normal")));
        D("sleeves=short").WriteTo(linen);
        Assert.Equal("short", GarbDesign.FromStack(linen)["sleeves"]);
        new GarbDesign().WriteTo(linen);
        Assert.Null(linen.Attributes["lhgarb"]);
    }

    [Theory]
    [InlineData("sleeves", "short", true, "short #123456 red same")]
    [InlineData("sleeves", "huge", false, "none #123456 red same")]
    [InlineData("c.field", "#A00000", true, "none #a00000 red same")]
    [InlineData("c.field", "Blue", true, "none blue red same")]
    [InlineData("c.field", "zz", false, "none #123456 red same")]
    [InlineData("c.field", "none", true, "none - red same")]
    [InlineData("c.field", "-", true, "none - red same")]
    [InlineData("c.cape", "red", false, "none #123456 red same")]
    [InlineData("front", "none", true, "none #123456 - same")]
    [InlineData("front", "red", false, "none #123456 red same")]
    [InlineData("back", "plain", true, "none #123456 red plain")]
    [InlineData("back", "-", true, "none #123456 red plain")]
    [InlineData("back", "same", true, "none #123456 red same")]
    [InlineData("back", "offhand", false, "none #123456 red same")]
    [InlineData("colour", "red", false, "none #123456 red same")]
    public void SetTakesKnownWordsOnly(string key, string value, bool ok, string after)
    {
        // The "same" row starts from back=none so that it has an own back to undo.
        var d = D(value == "same" ? "c.field=#123456 back=none" : "c.field=#123456", Reds);
        // Unknown keys or values return false and leave the design as it was. "none" or "-" clears
        // a colour. "plain" or "-" makes the back plain. "offhand" fails because no banner is
        // held.
        Assert.Equal(ok, d.Set(key, value));
        Assert.Equal(after, Summary(d));
    }

    /// <summary>
    /// Six hex digits, with or without # and with spaces trimmed, become lowercase with #. Names
    /// are lowercased. Anything else, including "Plain", gives null.
    /// </summary>
    [Theory]
    [InlineData("A48D63", "#a48d63")]
    [InlineData(" #AbCdEf ", "#abcdef")]
    [InlineData("RED", "red")]
    [InlineData("Plain", null)]
    [InlineData("#12345", null)]
    [InlineData("#12345g", null)]
    [InlineData("abcdef1", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void NormColorKeepsNamesAndSixDigitHex(string given, string expect) => Assert.Equal(expect, GarbDesign.NormColor(given));

    [Fact]
    public void KeyListsEveryLookAndOnlyTheLook()
    {
        // The default key has 16 fields separated by '|'. Defaults are written out, so stating
        // len=knee or hem=straight changes nothing.
        Assert.Equal("knee|none|leather|none|none|open|round|straight|-|-|-|-|-|-|-|=", new GarbDesign().Key);
        Assert.Equal(new GarbDesign().Key, D("len=knee hem=straight").Key);
        Assert.EndsWith("|red|-|-|-|-|-|-", D("c.trim=red back=none").Key);
        Assert.NotEqual(D("c.field=red").Key, D("c.trim=red").Key);
        Assert.NotEqual(D("", Reds).Key, D("back=none", Reds).Key);
        // The hash is eight lowercase hex digits and the same for equal designs.
        Assert.Matches("^[0-9a-f]{8}$", D("", Reds).Hash);
        Assert.Equal(D("sleeves=short").Hash, D("sleeves=short").Hash);
    }

    /// <summary>
    /// Hyphens within a piece name and a one-letter piece both survive the round trip.
    /// </summary>
    [Theory]
    [InlineData("body-knee-split")]
    [InlineData("belt-leather")]
    [InlineData("x")]
    public void PieceOfCodeUndoesCodeOf(string piece) => Assert.Equal(piece, GarbSystem.PieceOfCode(GarbSystem.CodeOf(piece, D("c.field=red"))));

    /// <summary>
    /// Null, other prefixes, an empty piece and a code holding only a hash all give null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("seraph")]
    [InlineData("garb-body-1a2b3c4d")]
    [InlineData("lhgarb--1a2b3c4d")]
    [InlineData("lhgarb-1a2b3c4d")]
    public void PieceOfCodeRefusesForeignAndShortCodes(string code) => Assert.Null(GarbSystem.PieceOfCode(code));

    [Fact]
    public void FromPresetReadsCutColoursAndArmsAndReportsTheRest()
    {
        var bad = new List<string>();
        var pr = JObject.Parse("{\"len\":\"long\",\"sleeves\":\"huge\",\"c\":{\"field\":\"#1A3A8A\",\"cape\":\"red\",\"trim\":\"gold\"},\"hem\":{\"x\":\"y\"},"
            + "\"front\":" + Herald.Replace("}", ",\"mirror\":true}") + ",\"back\":" + Reds + "}");
        var d = GarbSystem.FromPreset(pr, bad);
        Assert.Equal(new[] { "sleeves", "c.cape", "hem.x" }, bad);
        Assert.Equal(("long", "#1a3a8a", "gold"), (d["len"], d.Colors["field"], d.Colors["trim"]));
        Assert.Equal(("blue, per-pale red, a cross gold (reversed)", "red"), (d.Front.Blazon(), d.Back?.Color[0]));
        Assert.True(d.BackOwn);
        var words = GarbSystem.FromPreset(JObject.Parse("{\"front\":\"none\",\"back\":\"none\",\"c\":{\"sash\":\"red\"}}"), null);
        Assert.Equal((null, true, null, "red"), (words.Front, words.BackOwn, words.Back, words.Colors["sash"]));
    }
}

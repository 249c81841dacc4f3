// Tailoring's pricing, its status line, and stock counted and spent over a slot range.
using System.Collections.Generic;
using System.Linq;
using LHHeraldry;
using TalbeMex.Garb;
using Vintagestory.API.Common;
using Xunit;

namespace TalbeMex.Tests;

/// <summary>
/// Checks how a tailoring plan prices a change from one garment design to another, and how its
/// status line reports the outcome. The plan reports materials, dye, the list of changed parts, any
/// shortages and whether it is ready. Most cases go through Make, which gives ample stock and three
/// dyes, so only the pricing shows. The last test covers counting and spending stock inside a slot
/// range of a real inventory.
/// </summary>
public class TailoringTests : Bench
{
    /// <summary>
    /// Nine of each material, so these cases never run short.
    /// </summary>
    static readonly Dictionary<string, int> Plenty = new() { ["linen"] = 9, ["twine"] = 9, ["leather"] = 9 };
    /// <summary>
    /// Gives each colour nine layers, so only a missing colour can block a plan.
    /// </summary>
    static List<Dyeing.Paint> Dyes(params string[] colors) => colors.Select(c => new Dyeing.Paint { Color = c, Layers = 9 }).ToList();
    static Tailoring.Plan Make(GarbDesign from, GarbDesign to, bool fields = false) => Tailoring.Make(from, to, Plenty, Dyes("red", "blue", "gold"), fields);
    /// <summary>
    /// Flattens a cost map to text, for example linen 1 and twine 1 become "linen1,twine1".
    /// </summary>
    static string Str(Dictionary<string, int> d) => string.Join(",", d.Select(kv => kv.Key + kv.Value));

    /// <summary>
    /// Lengths rise short, knee, long: knee to long costs one of each and short to long costs two.
    /// Shortening is free, but "len" is still listed as changed and the plan stays ready.
    /// </summary>
    [Theory]
    [InlineData("len=knee", "len=long", "linen1,twine1")]
    [InlineData("len=short", "len=long", "linen2,twine2")]
    [InlineData("len=long", "len=short", "")]
    [InlineData("len=knee", "len=short", "")]
    public void HemCostsLinenAndTwinePerStepUpAndNothingDown(string from, string to, string mat)
    {
        var p = Make(D(from), D(to));
        Assert.Equal((mat, "len", true), (Str(p.Mat), string.Join(",", p.Changed), p.Ok));
    }

    /// <summary>
    /// The last case shows that dropping the sleeves, switching the belt and changing collar to vee
    /// only charge for the leather belt.
    /// </summary>
    [Theory]
    [InlineData("", "tier=split", "linen1,twine1")]
    [InlineData("", "shoulders=pelerine-dagged", "linen2,twine1")]
    [InlineData("", "sleeves=elbow", "linen2,twine1")]
    [InlineData("sleeves=short", "sleeves=hanging", "linen2,twine2")]
    [InlineData("", "sides=laced", "twine2")]
    [InlineData("belt=rope", "belt=leather", "leather1")]
    [InlineData("", "belt=sash neck=collar sides=closed hem=fringe", "linen3,twine2")]
    [InlineData("sleeves=hanging belt=none neck=collar", "sleeves=none belt=leather neck=vee", "leather1")]
    public void PartsCostTheNewPartAndRefundNothing(string from, string to, string mat)
        => Assert.Equal(mat, Str(Make(D(from), D(to)).Mat));

    [Fact]
    public void EachChangedColourTakesOneDyeAndRemovingOneIsFree()
    {
        // Red to blue on the field takes one blue. The unchanged trim costs nothing. Two new red
        // parts take red 2. Dropping the gold sleeves is free but is still listed, in ordinal
        // order.
        var p = Make(D("c.field=red c.trim=blue c.sleeves=gold"), D("c.field=blue c.trim=blue c.shoulders=red c.tier=red"));
        Assert.Equal("blue1,red2", Str(p.Dye));
        Assert.Equal(new[] { "c.field", "c.shoulders", "c.sleeves", "c.tier" }, p.Changed);
        Assert.Empty(p.Mat);
    }

    [Fact]
    public void FieldsAreChargedOnlyWithFieldsAndAgainForABackThatRepeatsTheFront()
    {
        // Arms on the design are ignored unless the last argument asks for fields.
        Assert.False(Make(D(""), D("", Herald)).Changes);
        var same = Make(D(""), D("", Herald), true);
        Assert.Equal(("blue2,red2,gold2", "front,back"), (Str(same.Dye), string.Join(",", same.Changed)));
        // With a plain back only the front is dyed, so each colour costs one, yet the back still
        // counts as changed.
        var plainBack = Make(D(""), D("back=plain", Herald), true);
        Assert.Equal(("blue1,red1,gold1", "front,back"), (Str(plainBack.Dye), string.Join(",", plainBack.Changed)));
        // Giving the back its own copy of the same arms marks the back as changed, but it needs no
        // dye.
        var ownCopy = D("", Herald);
        ownCopy.BackOwn = true;
        ownCopy.Back = Arms(Herald);
        var flip = Make(D("", Herald), ownCopy, true);
        Assert.Equal(("", "back", true), (Str(flip.Dye), string.Join(",", flip.Changed), flip.Ok));
        // Swapping the quoted red for gold needs one gold for the front and one for the back.
        var recolour = Make(D("", Herald), D("", Herald.Replace("\"red\"", "\"gold\"")), true);
        Assert.Equal("gold2", Str(recolour.Dye));
    }

    [Fact]
    public void ShortagesAreCheckedAgainstStockAndSummedPalette()
    {
        // Two one-layer red paints add up to the two red colours needed. Green is not in the
        // palette at all, and the three twine in stock fall short.
        var palette = new List<Dyeing.Paint> { new() { Color = "red", Layers = 1 }, new() { Color = "red", Layers = 1 } };
        var p = Tailoring.Make(D(""), D("sleeves=hanging belt=rope c.field=red c.trim=red c.tier=green"),
            new() { ["linen"] = 2, ["twine"] = 3 }, palette, false);
        Assert.Equal(new[] { "twine" }, p.MissingMat);
        Assert.Equal(new[] { "green" }, p.MissingDye);
        Assert.False(p.Ok);
        // A material with no stock entry at all is reported as missing.
        var leather = Tailoring.Make(D("belt=none"), D("belt=leather"), new() { ["linen"] = 5 }, palette, false);
        Assert.Equal(new[] { "leather" }, leather.MissingMat);
    }

    [Fact]
    public void StatusNamesTheFirstObstacleInOrder()
    {
        var both = Tailoring.Make(D(""), D("sleeves=short c.field=green"), new(), Dyes(), false);
        var dye = Tailoring.Make(D(""), D("sleeves=short c.field=green"), Plenty, Dyes(), false);
        // With the flag false, the garment prompt wins even though material and dye are short too.
        // Material comes before dye, and the key twine is shown as "flax twine".
        Assert.Equal("Lay a garment on the table.", Tailoring.StatusText(both, false));
        Assert.Equal("Not enough material: linen, flax twine", Tailoring.StatusText(both, true));
        Assert.Equal("Not enough dye: green", Tailoring.StatusText(dye, true));
        Assert.Equal("Nothing to change.", Tailoring.StatusText(Make(D("c.field=red"), D("c.field=red")), true));
        // The changes are free because shortening and dropping a colour cost nothing.
        Assert.Equal("Ready, at no cost.", Tailoring.StatusText(Make(D("len=long c.trim=red"), D("len=short")), true));
        Assert.Equal("Ready. Cost: 1 linen, 1 flax twine, 1 red dye", Tailoring.StatusText(Make(D(""), D("sleeves=short c.field=red")), true));
    }

    [Fact]
    public void StockAndConsumptionKeepToTheSlotRange()
    {
        var inv = new InventoryGeneric(6, null, null);
        string[] codes = { "game:linen-normal", "game:linen-normal", "game:flaxtwine", "game:linen-normal", "lhheraldry:dye-red", "game:leather-normal-plain" };
        int[] sizes = { 5, 2, 1, 4, 3, 1 };
        for (int i = 0; i < 6; i++) inv[i].Itemstack = new ItemStack(host.Server.WorldImpl.GetCollectible(new(codes[i])), sizes[i]);
        // Slots 1 to 3 are counted, ends included: linen 2 and 4 plus twine 1. Slot 0's linen is
        // left out.
        Assert.Equal("linen6,twine1", Str(Tailoring.MatStock(inv, 1, 3)));
        // An end past the inventory size reaches slot 5's leather; the dye in slot 4 is not a
        // material.
        Assert.Equal("linen6,twine1,leather1", Str(Tailoring.MatStock(inv, 1, 99)));
        var p = new Tailoring.Plan();
        p.Mat["linen"] = 3;
        p.Mat["leather"] = 1;
        Tailoring.ConsumeMat(inv, 1, 3, p);
        // Linen is taken from slot 1 and then slot 3. The leather in slot 5 is outside the range,
        // so it stays.
        Assert.Equal(new[] { 5, 0, 1, 3, 3, 1 }, Enumerable.Range(0, 6).Select(i => inv[i].StackSize));
        Assert.True(inv[1].Empty);
    }
}

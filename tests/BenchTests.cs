// The table's server rules: Desired per packet, ApplyDesign's refusals, Apply's checks, the slot kinds.
using System.Linq;
using LHHeraldry;
using TalbeMex.Garb;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace TalbeMex.Tests;

/// <summary>
/// Each test drives the table's server logic either directly (Desired, ApplyDesign) or through
/// Send. It then reads the outcome from the server inventory or the synced client copy.
/// </summary>
public class BenchTests : Bench
{
    const int Cut = BETailorTable.PacketCut, Front = BETailorTable.PacketFront, Back = BETailorTable.PacketBack;
    static ITreeAttribute Tree(byte[] bytes) => TreeAttribute.CreateFromBytes(bytes);
    /// <summary>
    /// Calls ApplyDesign directly, so the distance, dimension and claim checks of the packet path
    /// in Send are not part of these calls. Null means the design was applied; otherwise the result
    /// is the refusal text.
    /// </summary>
    string Apply(int packet, byte[] data) => Be.ApplyDesign(host.ServerPlayer, packet, Tree(data));
    /// <summary>
    /// Starts from the design now on the table and adds the change, so the packet differs from the
    /// laid garment only in the words of spec.
    /// </summary>
    GarbDesign Want(string spec) => D(spec, on: OnTable());

    [Fact]
    public void CutPacketReplacesCutAndColoursAndLeavesFieldsAndTheCurrentDesign()
    {
        var cur = D("sleeves=short c.field=red back=plain", Herald);
        var d = BETailorTable.Desired(cur, Cut, Tree(BETailorTable.CutPacket(D("hem=round c.trim=blue back=same", Reds))));
        Assert.Equal(("none", "round", "trim"), (d["sleeves"], d["hem"], string.Join(",", d.Colors.Keys)));
        Assert.Equal((Arms(Herald).TexKey, true, null), (d.Front?.TexKey, d.BackOwn, d.Back));
        Assert.Equal(("short", "red"), (cur["sleeves"], cur.Colors["field"]));
    }

    /// <summary>
    /// The expected text is "front colour 0, own/same, back colour 0". cur starts with Herald
    /// (blue) in front and a plain own back. A null mode sends a FieldPacket under the given id, so
    /// Back with no mode acts like "design". Null arms and "{}" both leave no arms.
    /// </summary>
    [Theory]
    [InlineData(Front, null, Reds, "red own -")]
    [InlineData(Front, null, null, "- own -")]
    [InlineData(Front, null, "{}", "- own -")]
    [InlineData(Back, "same", Reds, "blue same -")]
    [InlineData(Back, "plain", Reds, "blue own -")]
    [InlineData(Back, "design", Reds, "blue own red")]
    [InlineData(Back, "design", null, "blue own -")]
    [InlineData(Back, "design", "{}", "blue own -")]
    [InlineData(Back, null, Reds, "blue own red")]
    public void FieldPacketsSetOnlyTheirBranch(int packet, string mode, string arms, string expect)
    {
        var field = arms == null ? null : Arms(arms);
        byte[] data = mode == null ? BETailorTable.FieldPacket(field) : BETailorTable.BackPacket(mode, field);
        var cur = D("sleeves=short back=plain", Herald);
        var d = BETailorTable.Desired(cur, packet, Tree(data));
        Assert.Equal(expect, $"{(d.Front == null ? "-" : d.Front.Color[0])} {(d.BackOwn ? "own" : "same")} {(d.Back == null ? "-" : d.Back.Color[0])}");
        Assert.Equal("short", d["sleeves"]);
    }

    [Fact]
    public void NoGarmentIsRefused()
    {
        // Slot 0 is empty. The refusal takes nothing, so the linen in slot 1 stays at 5.
        Table("1 game:linen-normal 5", "2 game:flaxtwine 5");
        Assert.Equal("Lay a garment on the table.", Apply(Cut, BETailorTable.CutPacket(D("sleeves=short"))));
        Assert.Equal(5, N(1));
    }

    [Theory]
    [InlineData("sleeves=hanging c.trim=red", "Not enough material: linen, flax twine")]
    [InlineData("sleeves=short c.trim=red c.sleeves=green", "Not enough dye: green")]
    public void ShortStockIsRefusedWithNothingTaken(string change, string status)
    {
        Table("0 talbemex:tabard", "1 game:linen-normal", "2 game:flaxtwine", "3 lhheraldry:dye-red");
        var before = OnTable().Key;
        Assert.Equal(status, Apply(Cut, BETailorTable.CutPacket(Want(change))));
        Assert.Equal((1, 1, 1, before), (N(1), N(2), N(3), OnTable().Key));
    }

    [Fact]
    public void ForeignArmsAreRefusedUnlessAdminOrAlreadyWorn()
    {
        Table("0 talbemex:tabard", "3 lhheraldry:dye-blue 4", "4 lhheraldry:dye-red 4", "5 lhheraldry:dye-gold 4");
        host.Banner(Herald);
        host.Claim("player2");
        Assert.Equal("These arms belong to player2.", Apply(Front, BETailorTable.FieldPacket(Arms(Herald))));
        Assert.Equal("These arms belong to player2.", Apply(Back, BETailorTable.BackPacket("design", Arms(Herald))));
        Assert.Equal((null, false, 4), (OnTable().Front, OnTable().BackOwn, N(3)));
        host.ServerPlayer.Privileges.Add(Privilege.controlserver);
        Assert.Null(Apply(Front, BETailorTable.FieldPacket(Arms(Herald))));
        host.ServerPlayer.Privileges.Remove(Privilege.controlserver);
        Assert.Null(Apply(Cut, BETailorTable.CutPacket(Want("hem=round"))));
        Assert.Equal(("round", Arms(Herald).TexKey, 2), (OnTable()["hem"], OnTable().Front?.TexKey, N(3)));
    }

    [Theory]
    [InlineData(8.5, 0, null, true)]
    [InlineData(8.6, 0, null, false)]
    [InlineData(1.5, 1, null, false)]
    [InlineData(1.5, 0, "other", false)]
    [InlineData(1.5, 0, "player1", true)]
    public void ApplyChecksDistanceDimensionAndClaim(double x, int dimension, string owner, bool applied)
    {
        Table("0 talbemex:tabard");
        host.ServerPlayer.Entity.Pos.XYZ = new Vec3d(x, 1.5, 1.5);
        host.ServerPlayer.Entity.Pos.Dimension = dimension;
        if (owner != null) host.ClaimSpot(At, owner);
        Send(Cut, BETailorTable.CutPacket(Want("hem=round")));
        Assert.Equal(applied ? "round" : "straight", OnTable(true)["hem"]);
        // None of these refusals sends a notice.
        Assert.Empty(host.Client.Notices);
    }

    [Fact]
    public void MalformedPacketsAreDroppedSilentlyAndRefusalsNoticed()
    {
        Table("0 talbemex:tabard");
        byte[] good = BETailorTable.CutPacket(Want("hem=round"));
        // A missing body, two stray bytes, a body cut short by one byte and one with a byte added
        // are each dropped with no notice and no change. Only the well-formed packet that fails on
        // stock raises one.
        foreach (var bad in new[] { null, new byte[] { 1, 2 }, good[..^1], good.Append((byte)0).ToArray() })
            Assert.Null(Send(Cut, bad));
        Assert.Equal("straight", OnTable()["hem"]);
        Assert.Equal("Not enough material: linen, flax twine", Send(Cut, BETailorTable.CutPacket(Want("sleeves=short"))));
    }

    [Theory]
    [InlineData(0, "talbemex:tabard", 2, 1)]
    [InlineData(0, "game:linen-normal", 1, 0)]
    [InlineData(1, "game:linen-normal", 5, 5)]
    [InlineData(2, "game:leather-normal-plain", 1, 1)]
    [InlineData(1, "talbemex:tabard", 1, 0)]
    [InlineData(2, "lhheraldry:dye-red", 1, 0)]
    [InlineData(1, "lhheraldry:banner", 1, 0)]
    [InlineData(3, "lhheraldry:dye-red", 4, 4)]
    [InlineData(8, "lhheraldry:dye-gold", 1, 1)]
    [InlineData(5, "game:linen-normal", 1, 0)]
    public void SlotsTakeOnlyTheirKind(int slot, string code, int count, int taken)
    {
        host.Place(At, "talbemex:tailortable");
        // A one-slot DummyInventory serves as the hand, so CanHold can be asked without touching
        // the table.
        var hand = new DummyInventory(host.Server, 1)[0];
        hand.Itemstack = new ItemStack(host.Server.WorldImpl.GetCollectible(new(code)), count);
        Assert.Equal(taken > 0, Inv[slot].CanHold(hand));
        Assert.Equal(taken, host.Put(At, slot, code, count));
        // The client copy already holds what was taken, so Put must sync before it returns.
        Assert.Equal(taken, ClientInv[slot].StackSize);
    }
}

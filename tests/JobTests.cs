// One test a job of shared/JOBS.md, driven as the example's lines drive the host.
using System.Linq;
using GameHost;
using TalbeMex.Garb;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Xunit;

namespace TalbeMex.Tests;

/// <summary>
/// Drives the host through chat, table and key input, one test per job.
/// </summary>
public class JobTests : Bench
{
    [Fact]
    public void J01_StartRegistersClassesAssetsCommandChannelAndHotkey()
    {
        host.Place(At, "talbemex:tailortable");
        // Every check runs on both the server and the client side.
        foreach (CoreApi api in new CoreApi[] { host.Server, host.Client })
        {
            Assert.IsType<ItemTailoredGarb>(api.WorldImpl.GetItem(new("talbemex:tabard")));
            Assert.IsType<BlockTailorTable>(api.WorldImpl.Placed[At]);
            Assert.IsType<BETailorTable>(api.WorldImpl.GetBlockEntity(At));
            var sys = api.ModLoader.GetModSystem<GarbSystem>();
            Assert.Equal(20, sys.Maps.pieces.Count);
            Assert.Equal(new[] { "herald", "monk", "plain" }, sys.Presets.Keys);
            Assert.NotNull(api.Network.GetChannel("talbemex-habit"));
        }
        // A bare command with nothing held returns the error message about an empty hand.
        Assert.Equal("Возьмите собираемый табард в руку.", host.Chat("/lhgarb").StatusMessage);
        Assert.Equal(GlKeys.U, host.Client.Input.HotKeys["lhhabithood"].key);
    }

    /// <summary>
    /// The bare command prints the held tabard's preset design and key help without writing any
    /// lhgarb attribute.
    /// </summary>
    [Fact]
    public void J02_BareCommandDescribesTheHeldGarment()
    {
        var none = host.Chat("/lhgarb");
        Assert.Equal((EnumCommandStatus.Error, "Возьмите собираемый табард в руку."), (none.Status, none.StatusMessage));
        host.Give("hand", 0, "talbemex:tabard");
        var r = host.Chat("/lhgarb");
        Assert.StartsWith("len=knee tier=none belt=leather shoulders=none sleeves=none sides=open neck=round hem=straight"
            + " c.field=#6b2020 c.trim=#c8a040\nСзади: как спереди\nКлючи: len (knee/short/long)", r.StatusMessage);
        Assert.Null(host.ServerPlayer.InventoryManager.ActiveHotbarSlot.Itemstack.Attributes["lhgarb"]);
    }

    [Fact]
    public void J03_WordsSetCutAndColoursAndUnknownOnesAreReported()
    {
        host.Give("hand", 0, "talbemex:tabard");
        // The unknown word is reported first and the rest applied. The preset's trim colour
        // survives.
        var r = host.Chat("/lhgarb sleeves=short c.field=#AA1111 foo=bar");
        Assert.StartsWith("Не понял: foo=bar\nlen=knee tier=none belt=leather shoulders=none sleeves=short", r.StatusMessage);
        Assert.Equal(("short", "#aa1111", "#c8a040"), (Hand["sleeves"], Hand.Colors["field"], Hand.Colors["trim"]));
    }

    [Fact]
    public void J04_PresetReplacesTheDesignAndResetBlanksIt()
    {
        host.Give("hand", 0, "talbemex:tabard");
        // A bad preset name errors, lists the presets and leaves the design. Words after reset
        // leave no trace, since the key equals an empty design's.
        host.Chat("/lhgarb preset monk");
        Assert.Equal(("rope", "hanging", "#4a3a2a"), (Hand["belt"], Hand["sleeves"], Hand.Colors["sleeves"]));
        var bad = host.Chat("/lhgarb preset nope");
        Assert.Equal((EnumCommandStatus.Error, "Пресеты: herald, monk, plain"), (bad.Status, bad.StatusMessage));
        Assert.Equal("rope", Hand["belt"]);
        host.Chat("/lhgarb reset c.field=red");
        Assert.Equal(new GarbDesign().Key, Hand.Key);
    }

    [Fact]
    public void J05_ArmsComeFromTheLeftHandBannerOntoFrontOrBack()
    {
        // Without a banner, front=offhand is reported with its reason. back=same keeps BackOwn
        // false. Later, back=offhand plus front=none leaves only the back's own arms.
        host.Give("hand", 0, "talbemex:tabard");
        Assert.StartsWith("Не понял: front=offhand (в левой руке нет знамени с рисунком)\n", host.Chat("/lhgarb front=offhand").StatusMessage);
        host.Banner(Herald);
        host.Chat("/lhgarb front=offhand back=same");
        Assert.Equal((Arms(Herald).TexKey, false), (Hand.Front?.TexKey, Hand.BackOwn));
        host.Banner(Reds);
        host.Chat("/lhgarb back=offhand");
        host.Chat("/lhgarb front=none");
        Assert.Equal((null, true, Arms(Reds).TexKey), (Hand.Front, Hand.BackOwn, Hand.Back?.TexKey));
    }

    /// <summary>
    /// Put returns how many items landed. Slot 0 takes the tabard but not linen, slot 3 refuses
    /// twine, and slot 8 takes two dyes. A second Use closes the dialog.
    /// </summary>
    [Fact]
    public void J06_TableOpensClosesAndItsSlotsTakeOnlyTheirKind()
    {
        host.Place(At, "talbemex:tailortable");
        Assert.True(host.Use(At));
        Assert.Single(host.Client.Dialogs);
        Assert.Contains("player1", Inv.OpenedBy);
        Assert.Equal(0, host.Put(At, 0, "game:linen-normal"));
        Assert.Equal(1, host.Put(At, 0, "talbemex:tabard"));
        Assert.Equal(0, host.Put(At, 3, "game:flaxtwine"));
        Assert.Equal(2, host.Put(At, 8, "lhheraldry:dye-red", 2));
        var s = host.Show();
        Assert.True(s.Contains("slot: 1 x Tabard") && s.Contains("slot: 2 x Red dye"), s);
        host.Use(At);
        Assert.Empty(host.Client.Dialogs);
        Assert.DoesNotContain("player1", Inv.OpenedBy);
    }

    [Fact]
    public void J07_CutMakeoverTakesMaterialsAndDyeOnHoldAndUndoResets()
    {
        // Each stack starts at the count given, so applying takes linen 2 to 1, twine 2 to 1 and
        // the red dye 1 to 0. The field keeps its preset colour.
        Table("0 talbemex:tabard", "1 game:linen-normal 2", "2 game:flaxtwine 2", "3 lhheraldry:dye-red");
        host.Use(At);
        host.Tap("short sleeves");
        host.Tap("red #4");
        Assert.Contains("Ready. Cost: 1 linen, 1 flax twine, 1 red dye", host.Show());
        Assert.StartsWith("Done", host.Hold("Apply"));
        Assert.Equal(("short", "red", "#6b2020"), (OnTable(true)["sleeves"], OnTable(true).Colors["sleeves"], OnTable(true).Colors["field"]));
        Assert.Equal((1, 1, 0), (ClientInv[1].StackSize, ClientInv[2].StackSize, ClientInv[3].StackSize));
        // One linen and one twine are left, which is not enough for hanging sleeves, so Apply is
        // disabled. Undo brings back the table's design.
        host.Tap("hanging sleeves");
        Assert.Contains("Not enough material: linen, flax twine", host.Show());
        Assert.StartsWith("Disabled", host.Hold("Apply"));
        host.Tap("Undo");
        Assert.Contains("Nothing to change.", host.Show());
    }

    [Fact]
    public void J08_FrontArmsFromHandAreAppliedForDyesAndForeignOnesRefused()
    {
        // Applying arms uses both of each dye. A banner claimed by player2 is refused with a
        // notice, and the earlier arms stay.
        Table("0 talbemex:tabard", "3 lhheraldry:dye-blue 2", "4 lhheraldry:dye-red 2", "5 lhheraldry:dye-gold 2");
        host.Use(At);
        host.Banner(Herald);
        host.Tap("Front");
        Assert.Contains("slot: 1 x Tabard\nslot: 2 x Blue dye\nslot: 2 x Red dye\nslot: 2 x Gold dye\nslot: empty", host.Show());
        host.Tap("From hand");
        host.Tap("Apply arms");
        Assert.Equal(Arms(Herald).TexKey, OnTable(true).Front?.TexKey);
        Assert.All(new[] { 3, 4, 5 }, i => Assert.True(ClientInv[i].Empty));
        host.Banner(Reds);
        host.Claim("player2");
        host.Tap("From hand");
        Assert.Equal("These arms belong to player2.", host.Client.Notices.Last());
        Assert.Contains("Arms: blue, per-pale red, a cross gold", host.Show());
    }

    [Fact]
    public void J09_BackGoesPlainSameOrItsOwnField()
    {
        // Plain sets BackOwn with no arms, and "same as front" clears BackOwn. Arms from the hand
        // then go on the back while the front stays empty, using up the one red dye.
        Table("0 talbemex:tabard", "3 lhheraldry:dye-red");
        host.Use(At);
        host.Tap("Back");
        host.Tap("Plain back");
        Assert.Equal((true, null), (OnTable(true).BackOwn, OnTable(true).Back));
        Assert.Contains("The back is plain.", host.Show());
        host.Tap("Same as front");
        Assert.False(OnTable(true).BackOwn);
        host.Banner(Reds);
        host.Tap("From hand");
        host.Tap("Apply arms");
        Assert.Equal((true, Arms(Reds).TexKey, null), (OnTable(true).BackOwn, OnTable(true).Back?.TexKey, OnTable(true).Front));
        Assert.True(ClientInv[3].Empty);
        Assert.Contains("The back has arms of its own.", host.Show());
    }

    [Fact]
    public void J10_WearingComposesEveryPieceOfTheDesign()
    {
        host.Give("hand", 0, "talbemex:tabard");
        host.Chat("/lhgarb sleeves=short c.sleeves=#00c000");
        host.Attr("skin", "game:entity/humanoid/fseraph_s");
        var worn = host.Wear();
        // Worn codes are "worn-lhgarb-", then the piece, then the design hash. Texel 5 on row 0 is
        // cut. Texel (5,20) is opaque and red-led. The sleeve is read with a stride of 22 and is
        // green-led.
        string hash = Hand.Hash;
        Assert.Equal(new[] { "body-knee", "belt-leather", "sleeves-short" }.Select(p => "worn-lhgarb-" + p + "-" + hash), worn.Select(w => w.code));
        var body = worn[0].bitmap;
        Assert.Equal((32, 37), (body.Width, body.Height));
        Assert.Equal(0, body.TexturePixels[5]);
        int mid = body.TexturePixels[20 * 32 + 5];
        Assert.True((mid >> 24 & 255) == 255 && (mid >> 16 & 255) > 2 * (mid >> 8 & 255), mid.ToString("x8"));
        int sleeve = worn[2].bitmap.TexturePixels[3 * 22 + 2];
        Assert.True((sleeve >> 8 & 255) > 2 * (sleeve >> 16 & 255), sleeve.ToString("x8"));
    }

    [Fact]
    public void J11_RenderDrawsTheTabardOnTheWearerWithComposedTextures()
    {
        host.Give("hand", 0, "talbemex:tabard");
        // The mesh keeps the wearer's own faces alongside tabard faces that use the composed codes
        // and locations. The belt texture is 28 wide, and a long body is 45 high.
        var (mesh, textures) = host.Render();
        Assert.Contains(mesh.Faces, f => f.texture == "seraph");
        Assert.Contains(mesh.Faces, f => f.texture == GarbSystem.CodeOf("body-knee", Hand) && f.pos.Loc.Equals(GarbSystem.ComposedLoc("body-knee", Hand)));
        Assert.Contains(textures, t => t.loc.Equals(GarbSystem.ComposedLoc("belt-leather", Hand)) && t.bitmap.Width == 28);
        host.Chat("/lhgarb len=long");
        Assert.Contains(host.Render().textures, t => t.loc.Equals(GarbSystem.ComposedLoc("body-long", Hand)) && t.bitmap.Height == 45);
    }

    [Fact]
    public void J12_TooltipListsCutDyeAndBack()
    {
        // The tooltip lists the cut, then the dye line ("Undyed" or "Front:"), then the back.
        host.Give("hand", 0, "talbemex:tabard");
        Assert.Equal("Tabard\nCut: knee length", host.Info());
        host.Chat("/lhgarb reset");
        host.Chat("/lhgarb sleeves=short back=none");
        Assert.Equal("Tabard\nCut: knee length, short sleeves\nUndyed\nBack: plain", host.Info());
        host.Banner(Reds);
        host.Chat("/lhgarb front=offhand");
        Assert.Equal("Tabard\nCut: knee length, short sleeves\nFront: red\nBack: plain", host.Info());
    }

    [Fact]
    public void J13_HotkeySwapsTheHabitHoodWithCooldownAndNotWhileBound()
    {
        host.Give("char", 11, "lhinsignia:habit-black");
        string Worn() => host.ClientPlayer.InventoryManager.Character[11].Itemstack.Collectible.Code;
        Assert.True(host.Key("U"));
        Assert.Equal("lhinsignia:habitup-black", Worn());
        host.Key("U");
        Assert.Equal("lhinsignia:habitup-black", Worn());
        host.Wait(1000);
        host.Key("U");
        Assert.Equal("lhinsignia:habit-black", Worn());
        host.Attr("lhbound", "true");
        host.Wait(1000);
        host.Key("U");
        Assert.Equal("lhinsignia:habit-black", Worn());
    }
}

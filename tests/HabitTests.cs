// The habit hood toggle: pairing, the server's and the client's cooldown, restraints.
using Xunit;

namespace TalbeMex.Tests;

/// <summary>
/// Covers swapping a habit for its hooded form, the cooldown on server and client, and restraint
/// attributes.
/// </summary>
public class HabitTests : Hosted
{
    LHHabitSystem Sys => host.Server.ModLoader.GetModSystem<LHHabitSystem>();
    /// <summary>
    /// The code of the item worn in character slot 11, or null when that slot is empty.
    /// </summary>
    string Worn(bool client = true) => (client ? host.ClientPlayer : host.ServerPlayer).InventoryManager.Character[11].Itemstack?.Collectible.Code;

    /// <summary>
    /// The swap keeps stack size and attributes. The new stack gets its own attributes object
    /// rather than the old one.
    /// </summary>
    [Theory]
    [InlineData("lhinsignia:habit-brown", 2, "lhinsignia:habitup-brown")]
    [InlineData("lhinsignia:habitup-white", 1, "lhinsignia:habit-white")]
    public void TogglePairsTheHoodKeepingCountAndAttributes(string from, int count, string to)
    {
        host.Give("char", 11, from, count);
        var before = host.ServerPlayer.InventoryManager.Character[11].Itemstack;
        before.Attributes.SetString("lhgarb", "kept");
        Assert.True(Sys.Toggle(host.ServerPlayer));
        // Sync is needed before the client's slot reflects the server's swap.
        host.Sync();
        var now = host.ClientPlayer.InventoryManager.Character[11].Itemstack;
        Assert.Equal((to, count, "kept"), (Worn(), now.StackSize, now.Attributes.GetString("lhgarb")));
        Assert.NotSame(before.Attributes, host.ServerPlayer.InventoryManager.Character[11].Itemstack.Attributes);
    }

    /// <summary>
    /// An empty slot, non-habit items and a habit in slot 10 are refused. The toggle straight after
    /// succeeds, so a refusal starts no cooldown.
    /// </summary>
    [Theory]
    [InlineData(11, null)]
    [InlineData(11, "game:linen-normal")]
    [InlineData(11, "lhheraldry:banner")]
    [InlineData(10, "lhinsignia:habit-black")]
    public void NothingToPairIsRefusedWithoutStartingTheCooldown(int slot, string code)
    {
        if (code != null) host.Give("char", slot, code);
        Assert.False(Sys.Toggle(host.ServerPlayer));
        host.Give("char", 11, "lhinsignia:habit-black");
        Assert.True(Sys.Toggle(host.ServerPlayer));
    }

    [Fact]
    public void ServerCooldownIsOneSecondAndEndsOnDisconnect()
    {
        host.Give("char", 11, "lhinsignia:habit-black");
        Assert.True(Sys.Toggle(host.ServerPlayer));
        // 999 ms after a swap the server still refuses, and at 1000 ms it accepts. A disconnect
        // ends the cooldown early.
        host.Wait(999);
        Assert.False(Sys.Toggle(host.ServerPlayer));
        host.Wait(1);
        Assert.True(Sys.Toggle(host.ServerPlayer));
        host.Disconnect();
        Assert.True(Sys.Toggle(host.ServerPlayer));
        Assert.Equal("lhinsignia:habitup-black", Worn(false));
    }

    [Fact]
    public void ClientSendsAtMostOnePressASecond()
    {
        host.Give("char", 11, "lhinsignia:habit-black");
        // Disconnecting clears only the server's cooldown. The press at 999 ms is still handled
        // but not sent, since the hood stays up, and the press at 1000 ms goes through.
        host.Key("U");
        host.Disconnect();
        host.Wait(999);
        Assert.True(host.Key("U"));
        Assert.Equal("lhinsignia:habitup-black", Worn());
        host.Wait(1);
        host.Key("U");
        Assert.Equal("lhinsignia:habit-black", Worn());
    }

    /// <summary>
    /// A true bound or shackled flag, or a positive lhkoLeft, blocks the swap. Zero or false does
    /// not, and the key press is still handled either way.
    /// </summary>
    [Theory]
    [InlineData("lhbound", "true", false)]
    [InlineData("lhshackled", "true", false)]
    [InlineData("lhkoLeft", "2.5", false)]
    [InlineData("lhkoLeft", "0", true)]
    [InlineData("lhbound", "false", true)]
    public void RestraintsBlockTheToggle(string key, string value, bool toggles)
    {
        host.Give("char", 11, "lhinsignia:habit-black");
        host.Attr(key, value);
        Assert.True(host.Key("U"));
        Assert.Equal(toggles ? "lhinsignia:habitup-black" : "lhinsignia:habit-black", Worn());
    }
}

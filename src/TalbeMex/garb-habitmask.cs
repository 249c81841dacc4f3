/*
 * Lets a player press a hotkey (U by default) to swap the habit worn in character slot 11 between
 * its hood-up and hood-down items. The client limits presses to one a second and sends a packet
 * with no payload. The server handler checks the restraint flags and its own per-player one-second
 * cooldown. It then replaces the stack with the paired item, keeping the stack size and a clone of
 * the attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using ProtoBuf;

namespace TalbeMex;

// A hotkey flips the worn habit in the character slot between hood up and down.
// The server owns the slot and checks the cooldown and restraints again.

[ProtoContract]
public class HabitHoodMsg
{
    /// <summary>
    /// Nothing reads or sets this field; receiving the message is the whole request.
    /// </summary>
    [ProtoMember(1)] public bool Dummy;
}

public class LHHabitSystem : ModSystem
{
    private const string Channel = "talbemex-habit";
    private const string HotKey = "lhhabithood";
    /// <summary>
    /// Server time of each player's last toggle, keyed by player UID. Entries are removed on
    /// disconnect so the map doesn't grow with past players.
    /// </summary>
    private Dictionary<string, long> lastToggle = new();

    ICoreServerAPI sapi;
    ICoreClientAPI capi;
    /// <summary>
    /// MinValue marks that no press has been sent yet, so the first press is never throttled.
    /// </summary>
    long clientLast = long.MinValue;
    const int ClientCooldownMs = 1000;

    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(Channel).RegisterMessageType<HabitHoodMsg>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.GetChannel(Channel).SetMessageHandler<HabitHoodMsg>((plr, msg) => Toggle(plr));
        api.Event.PlayerDisconnect += plr => lastToggle.Remove(plr.PlayerUID);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        api.Input.RegisterHotKey(HotKey, Lang.Get("lhinsignia:hotkey-habithood"), GlKeys.U, HotkeyType.CharacterControls);
        api.Input.SetHotKeyHandler(HotKey, _ =>
        {
            var now = capi.ElapsedMilliseconds;
            // Still returns true while throttled, so the key press is handled and nothing is sent.
            if (clientLast != long.MinValue && now - clientLast < ClientCooldownMs) return true;
            clientLast = now;
            capi.Network.GetChannel(Channel).SendPacket(new HabitHoodMsg());
            return true;
        });
    }

    static bool Restrained(IServerPlayer plr)
    {
        var a = plr?.Entity?.WatchedAttributes;
        if (a == null) return false;
        // Any one of these is enough to refuse the toggle: a bound or shackled flag, or a positive
        // lhkoLeft value.
        return a.GetBool("lhbound") || a.GetBool("lhshackled") || a.GetFloat("lhkoLeft") > 0;
    }

    public bool Toggle(IServerPlayer plr)
    {
        if (plr == null || Restrained(plr)) return false;
        var now = sapi.World.ElapsedMilliseconds;
        // The server reuses the client's one-second window, because a client can send packets
        // without going through its own throttle.
        if (lastToggle.TryGetValue(plr.PlayerUID, out var last) && now - last < ClientCooldownMs) return false;

        var inv = plr?.InventoryManager?.GetOwnInventory("character");
        const int slot = 11;
        if (inv == null || inv.Count <= slot) return false;
        ItemSlot s = inv[slot];
        var stack = s.Itemstack;
        var code = stack?.Collectible?.Code;
        if (code == null || code.Domain != "lhinsignia") return false;

        string path;
        // Swaps the prefix and keeps the rest, e.g. "habitup-black" becomes "habit-black". 8 and 6
        // are the lengths of the two prefixes.
        if (code.Path.StartsWith("habitup-")) path = "habit-" + code.Path.Substring(8);
        else if (code.Path.StartsWith("habit-")) path = "habitup-" + code.Path.Substring(6);
        else return false;

        var to = sapi.World.GetItem(new AssetLocation("lhinsignia", path));
        if (to == null) return false;

        // The cooldown is only stamped once a paired item exists, so failed attempts don't start
        // it.
        lastToggle[plr.PlayerUID] = now;
        var next = new ItemStack(to, stack.StackSize);
        // Cloning keeps the stored garment design and other attributes on the new item without
        // sharing the tree with the old stack.
        next.Attributes = stack.Attributes.Clone();
        s.Itemstack = next;
        s.MarkDirty();
        sapi.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), plr.Entity, null, true, 32);
        return true;
    }
}

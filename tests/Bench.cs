// Shared set-ups: the tailor's table at 1 1 1, designs from "key=value" words and arms from flat JSON.
using System;
using GameHost;
using LHHeraldry;
using Newtonsoft.Json.Linq;
using TalbeMex.Garb;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace TalbeMex.Tests;

public abstract class Bench : Hosted
{
    protected const string Herald = "{\"pattern0\":\"straight\",\"color0\":\"blue\",\"pattern1\":\"per-pale\",\"color1\":\"red\",\"pattern2\":\"cross\",\"color2\":\"gold\"}";
    protected const string Reds = "{\"pattern0\":\"straight\",\"color0\":\"red\"}";
    protected static readonly BlockPos At = new(1, 1, 1);
    /// <summary>
    /// Reads the table from the server world on each access, so it finds whatever Table placed at
    /// At. ClientInv reads the client world's copy, which matches the server only after host.Sync
    /// has run.
    /// </summary>
    protected BETailorTable Be => (BETailorTable)host.Server.WorldImpl.GetBlockEntity(At);
    protected InventoryBase Inv => Be.Inventory;
    protected InventoryBase ClientInv => ((BETailorTable)host.Client.WorldImpl.GetBlockEntity(At)).Inventory;
    protected int N(int slot) => Inv[slot].StackSize;
    /// <summary>
    /// Reads the design from the stack in slot 0 of the server inventory, or of the client copy
    /// when client is true. Slot 0 is where the garment lies.
    /// </summary>
    protected GarbDesign OnTable(bool client = false) => GarbDesign.FromStack((client ? ClientInv : Inv)[0].Itemstack);
    protected GarbDesign Hand => GarbDesign.FromStack(host.ClientPlayer.InventoryManager.ActiveHotbarSlot.Itemstack);

    // Places the table and puts "SLOT CODE [COUNT]" stacks into it.
    protected void Table(params string[] puts)
    {
        host.Place(At, "talbemex:tailortable");
        foreach (var p in puts)
        {
            var a = p.Split(' ');
            Assert.True(host.Put(At, int.Parse(a[0]), a[1], a.Length > 2 ? int.Parse(a[2]) : 1) > 0, p);
        }
    }

    /// <summary>
    /// Slot 0 must already hold a stack, since the design is written onto that stack's attributes.
    /// Marking the slot dirty and syncing brings the client copy up to date.
    /// </summary>
    protected void Lay(GarbDesign d)
    {
        d.WriteTo(Inv[0].Itemstack);
        Inv[0].MarkDirty();
        host.Sync();
    }

    /// <summary>
    /// The packet goes in through OnReceivedClientPacket, as a client's would, so it meets the same
    /// checks as one. The result is the last notice the client has ever received, not only one from
    /// this packet, or null while there are none.
    /// </summary>
    protected string Send(int packet, byte[] data)
    {
        Be.OnReceivedClientPacket(host.ServerPlayer, packet, data);
        host.Sync();
        return host.Client.Notices.Count > 0 ? host.Client.Notices[^1] : null;
    }

    /// <summary>
    /// Each word is split at its first '='. For example, "c.field=red" gives key "c.field" and
    /// value "red", and the test fails, naming the word, if Set returns false. When on is given,
    /// that design is edited in place and front is not used.
    /// </summary>
    public static GarbDesign D(string spec, string front = null, GarbDesign on = null)
    {
        var d = on ?? new GarbDesign { Front = front == null ? null : Arms(front) };
        foreach (var w in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            Assert.True(d.Set(w[..w.IndexOf('=')], w[(w.IndexOf('=') + 1)..]), w);
        return d;
    }

    public static BannerDesign Arms(string json) => GarbSystem.HeraldryFromJson(JObject.Parse(json));
}

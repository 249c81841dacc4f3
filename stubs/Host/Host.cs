// Stand-in for the game itself: loads the mod and runs a server and a client side in one process,
// with no graphics, sound or real network. The methods below are the player's part (typing,
// clicking, keys, wearing) that the example and the tests drive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using LHHeraldry;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GameHost;

public class Host : IDisposable
{
    public readonly AssetManager Assets;
    public readonly ServerApi Server;
    public readonly ClientApi Client;
    public Player ServerPlayer, ClientPlayer;
    public long Clock = 1000;
    readonly Assembly mod;

    public Host(Assembly mod, params string[] assetRoots)
    {
        this.mod = mod;
        Assets = new AssetManager(assetRoots);
        Server = new ServerApi(this);
        Client = new ClientApi(this);
    }

    // Creates every mod system of the mod and of the stand-ins per side and starts them in the
    // game's order, making item and block types from assets once the classes are registered.
    public void Start()
    {
        Lang.Load(Assets);
        var systems = new[] { mod, typeof(Host).Assembly }.SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).ToList();
        foreach (CoreApi api in new CoreApi[] { Server, Client })
        {
            foreach (var t in systems) api.ModLoader.Systems.Add((ModSystem)Activator.CreateInstance(t));
            foreach (var s in api.ModLoader.Systems) s.Start(api);
            LoadTypes(api);
            foreach (var s in api.ModLoader.Systems) s.AssetsLoaded(api);
            foreach (var s in api.ModLoader.Systems)
                if (api is ServerApi sapi) s.StartServerSide(sapi); else s.StartClientSide(Client);
        }
        ServerPlayer = new Player("player1", Server);
        Client.WorldImpl.Player = ClientPlayer = new Player("player1", Client);
    }

    void LoadTypes(CoreApi api)
    {
        foreach (var (folder, isBlock) in new[] { ("itemtypes", false), ("blocktypes", true) })
            foreach (var (domain, j) in Assets.AllJson(folder))
                foreach (var code in Variants((string)j["code"], j["variantgroups"] as JArray))
                {
                    var classes = isBlock ? api.BlockClasses : api.ItemClasses;
                    var type = j["class"] != null && classes.TryGetValue((string)j["class"], out var t) ? t : isBlock ? typeof(Block) : typeof(Item);
                    var obj = (CollectibleObject)Activator.CreateInstance(type);
                    obj.Code = new AssetLocation(domain, code);
                    obj.Attributes = new JsonObject(j["attributes"]);
                    if (j["shape"]?["base"] is JToken sb) obj.Shape = new CompositeShape { Base = Loc((string)sb, domain) };
                    foreach (var p in (j["textures"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        obj.Textures[p.Name] = new CompositeTexture(Loc((string)p.Value["base"], domain));
                    if (obj is Block b) { b.EntityClass = (string)j["entityClass"]; api.WorldImpl.Blocks[obj.Code] = b; }
                    else api.WorldImpl.Items[obj.Code] = (Item)obj;
                    obj.OnLoaded(api);
                }
    }

    static AssetLocation Loc(string s, string domain) => s.Contains(':') ? new AssetLocation(s) : new AssetLocation(domain, s);
    static IEnumerable<string> Variants(string code, JArray groups) => groups == null ? new[] { code }
        : groups.Aggregate(new[] { code }, (acc, g) => acc.SelectMany(a => g["states"].Select(s => a + "-" + s)).ToArray());

    // The player joins at a place with the given privileges, on both sides.
    public void Join(double x, double y, double z, params string[] privileges)
    {
        foreach (var p in new[] { ServerPlayer, ClientPlayer })
        {
            p.Entity.Pos.XYZ = new Vec3d(x, y, z);
            p.Privileges.AddRange(privileges);
        }
    }

    // ---- what the server marks dirty reaches the client's copy -------------------------

    public void Sync()
    {
        var sw = Server.WorldImpl;
        var cw = Client.WorldImpl;
        foreach (var pos in sw.DirtyBlockEntities)
            if (sw.GetBlockEntity(pos) is BlockEntityOpenableContainer be)
                for (int i = 0; i < be.Inventory.Count; i++) sw.DirtySlots.Add((be.Inventory.InventoryID, i));
        foreach (var (id, i) in sw.DirtySlots)
        {
            if (!cw.Inventories.TryGetValue(id, out var inv)) continue;
            var s = sw.Inventories[id][i].Itemstack;
            inv[i].Itemstack = s == null ? null : new ItemStack(cw.GetCollectible(s.Collectible.Code), s.StackSize) { Attributes = s.Attributes.Clone() };
        }
        sw.DirtySlots.Clear();
        sw.DirtyBlockEntities.Clear();
        ClientPlayer.Entity.WatchedAttributes = ServerPlayer.Entity.WatchedAttributes.Clone();
    }

    internal void ToServer(BlockPos pos, int packetId, byte[] data) => Server.WorldImpl.GetBlockEntity(pos)?.OnReceivedClientPacket(ServerPlayer, packetId, data);
    internal void ToServerChannel(string channel, Type type, byte[] data) => Server.Network.GetChannel(channel).Receive(ServerPlayer, type, data);
    internal void OpenOnServer(object packet) { if (packet is string id && Server.WorldImpl.Inventories.TryGetValue(id, out var inv)) inv.Open(ServerPlayer); }
    public void Notice(string code, string text) { Client.Notices.Add(text); Console.WriteLine("[notice] " + text); }

    // ---- the player's part ----------------------------------------------------------

    public TextCommandResult Chat(string line)
    {
        var r = Server.ChatCommands.Execute(ServerPlayer, line);
        Sync();
        return r;
    }

    ItemSlot SlotOf(Player p, string where, int index) => where switch
    {
        "hand" => p.InventoryManager.ActiveHotbarSlot,
        "left" => p.Entity.LeftHandItemSlot,
        "char" => p.InventoryManager.Character[index],
        _ => null
    };

    // Puts a new stack in the server player's hand, left hand or character slot.
    public bool Give(string where, int index, string code, int count = 1)
    {
        var slot = SlotOf(ServerPlayer, where, index);
        var c = Server.WorldImpl.GetCollectible(new AssetLocation(code));
        if (slot == null || c == null) return false;
        slot.Itemstack = new ItemStack(c, count);
        slot.MarkDirty();
        Sync();
        return true;
    }

    // A banner whose design has the given flat keys, in the left hand.
    public void Banner(string json)
    {
        var tree = new TreeAttribute();
        foreach (var (k, v) in JObject.Parse(json))
            if (v.Type == JTokenType.Boolean) tree.SetBool(k, (bool)v); else tree.SetString(k, (string)v);
        var slot = ServerPlayer.Entity.LeftHandItemSlot;
        slot.Itemstack = new ItemStack(Server.WorldImpl.GetItem(new AssetLocation("lhheraldry:banner")));
        slot.Itemstack.Attributes["lhbanner"] = tree;
        slot.MarkDirty();
        Sync();
    }

    // Places a block on both sides, with its block entity.
    public bool Place(BlockPos pos, string code)
    {
        foreach (CoreApi api in new CoreApi[] { Server, Client })
        {
            var block = api.WorldImpl.GetBlock(new AssetLocation(code));
            if (block == null) return false;
            api.WorldImpl.Placed[pos] = block;
            if (block.EntityClass == null) continue;
            var be = (BlockEntity)Activator.CreateInstance(api.BlockEntityClasses[block.EntityClass]);
            be.Pos = pos;
            api.WorldImpl.BlockEntities[pos] = be;
            be.Initialize(api);
        }
        return true;
    }

    // A right-click: the block's handler on the client side, then on the server side.
    public bool Use(BlockPos pos)
    {
        if (!Client.WorldImpl.Placed.TryGetValue(pos, out var cb)) return false;
        cb.OnBlockInteractStart(Client.World, ClientPlayer, new BlockSelection { Position = pos });
        Server.WorldImpl.Placed[pos].OnBlockInteractStart(Server.World, ServerPlayer, new BlockSelection { Position = pos });
        Sync();
        return true;
    }

    // Moves a new stack into a slot of the block's inventory as the player's click does; gives
    // the count that went in.
    public int Put(BlockPos pos, int slot, string code, int count = 1)
    {
        var c = Server.WorldImpl.GetCollectible(new AssetLocation(code));
        if (c == null || Server.WorldImpl.GetBlockEntity(pos) is not BlockEntityOpenableContainer be || slot < 0 || slot >= be.Inventory.Count) return 0;
        var hand = new DummyInventory(Server, 1)[0];
        hand.Itemstack = new ItemStack(c, count);
        int moved = hand.TryPutInto(be.Inventory[slot], count);
        Sync();
        return moved;
    }

    IHostDialog Dialog => Client.Dialogs.LastOrDefault();
    public string Show() => Dialog?.Show() ?? "No dialog is open.";
    public string Tap(string text) => Press(text, false);
    public string Hold(string text) => Press(text, true);
    string Press(string text, bool hold)
    {
        string r = Dialog?.Press(text, hold) ?? "No dialog is open.";
        Sync();
        return r;
    }

    public bool Key(string key)
    {
        if (!Enum.TryParse<GlKeys>(key, true, out var k)) return false;
        bool handled = false;
        foreach (var (_, (hk, handler)) in Client.Input.HotKeys)
            if (hk == k && handler != null) handled |= handler(new KeyCombination { KeyCode = k });
        Sync();
        return handled;
    }

    public void Wait(long ms) => Clock += ms;

    // A watched attribute of the player: true/false as a bool, a number as a float, else a string.
    public void Attr(string key, string value)
    {
        var a = ServerPlayer.Entity.WatchedAttributes;
        if (bool.TryParse(value, out var b)) a.SetBool(key, b);
        else if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f)) a.SetFloat(key, f);
        else a.SetString(key, value);
        Sync();
    }

    // Records the arms of the banner in the left hand as the given player's, on both sides.
    public bool Claim(string uid)
    {
        var held = ServerPlayer.Entity.LeftHandItemSlot.Itemstack;
        if (!BannerDesign.HasDesign(held)) return false;
        foreach (var api in new ICoreAPI[] { Server, Client }) ArmsRegistry.For(api).Record(BannerDesign.FromStack(held), uid);
        return true;
    }

    // Claims the land at pos for another player.
    public void ClaimSpot(BlockPos pos, string uid) => Server.WorldImpl.Claims.Owners[pos] = uid;

    public void Disconnect() => Server.Event.TriggerPlayerDisconnect(ServerPlayer);

    ItemSlot HeldSlot => ClientPlayer.InventoryManager.ActiveHotbarSlot;

    // Wears the held garment: its shape for the player, then its textures in the entity atlas;
    // gives each texture code with its composed bitmap.
    public List<(string code, AssetLocation loc, BakedBitmap bitmap)> Wear()
    {
        var stack = HeldSlot.Itemstack;
        if (stack?.Collectible is not IWearableShapeSupplier sup || stack.Collectible is not IAttachableToEntity att) return null;
        var shape = sup.GetShape(stack, ClientPlayer.Entity, "worn-");
        var dict = new Dictionary<string, CompositeTexture>();
        att.CollectTextures(stack, shape, "worn-", dict);
        var atlas = (TextureAtlas)Client.EntityTextureAtlas;
        return dict.Select(kv => (kv.Key, kv.Value.Base, atlas.Textures.TryGetValue(kv.Value.Base, out var t) ? t.bmp : null)).ToList();
    }

    // Draws the held item in hand and in the inventory; gives the mesh and the item atlas's
    // bitmaps for the textures it uses.
    public (MeshData mesh, List<(AssetLocation loc, BakedBitmap bitmap)> textures) Render()
    {
        var stack = HeldSlot.Itemstack;
        if (stack == null) return (null, null);
        ItemRenderInfo info = null;
        foreach (var target in new[] { EnumItemRenderTarget.HandFp, EnumItemRenderTarget.Gui })
        {
            info = new ItemRenderInfo();
            stack.Collectible.OnBeforeRender(Client, stack, target, ref info);
        }
        var mesh = info.ModelRef?.Mesh;
        var atlas = (TextureAtlas)Client.ItemTextureAtlas;
        var locs = mesh?.Faces.Select(f => f.pos?.Loc).Where(l => l != null).Distinct().ToList() ?? new();
        return (mesh, locs.Select(l => (l, atlas.Textures.TryGetValue(l, out var t) ? t.bmp : null)).ToList());
    }

    public string Info()
    {
        var slot = HeldSlot;
        if (slot.Itemstack == null) return null;
        var sb = new StringBuilder(slot.Itemstack.GetName()).AppendLine();
        slot.Itemstack.Collectible.GetHeldItemInfo(slot, sb, Client.World, false);
        return sb.ToString().TrimEnd();
    }

    public void Dispose()
    {
        foreach (var d in Client.Dialogs.ToList()) d.TryClose();
        foreach (CoreApi api in new CoreApi[] { Client, Server })
        {
            foreach (var s in api.ModLoader.Systems) s.Dispose();
            foreach (var c in api.WorldImpl.Items.Values.Cast<CollectibleObject>().Concat(api.WorldImpl.Blocks.Values)) c.OnUnloaded(api);
        }
    }
}

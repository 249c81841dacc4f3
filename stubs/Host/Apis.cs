// Stand-in for the game's own implementation of its API on each side: the API objects and the
// world (registries, placed blocks and block entities, inventories, claims, sounds that only log).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GameHost;

public abstract class CoreApi : ICoreAPI
{
    public readonly Host Host;
    public readonly World WorldImpl;
    public readonly Dictionary<string, Type> ItemClasses = new(), BlockClasses = new(), BlockEntityClasses = new();
    protected CoreApi(Host host, string side)
    {
        Host = host;
        Logger = new Logger(side);
        Network = new NetworkApi(this);
        WorldImpl = new World(this);
    }
    public abstract EnumAppSide Side { get; }
    public IWorldAccessor World => WorldImpl;
    public AssetManager Assets => Host.Assets;
    public Logger Logger { get; }
    public ModLoader ModLoader { get; } = new();
    public NetworkApi Network { get; }
    public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
    public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockEntityType) => BlockEntityClasses[className] = blockEntityType;
}

public class ServerApi : CoreApi, ICoreServerAPI
{
    public ServerApi(Host host) : base(host, "server") { }
    public override EnumAppSide Side => EnumAppSide.Server;
    public ChatCommandApi ChatCommands { get; } = new();
    public EventApi Event { get; } = new();
}

public interface IHostDialog
{
    string Show();
    string Press(string text, bool hold);
    bool TryClose();
}

public class ClientApi : CoreApi, ICoreClientAPI
{
    public readonly List<IHostDialog> Dialogs = new();
    public readonly List<string> Notices = new();
    public ClientApi(Host host) : base(host, "client") { Tesselator = new Tesselator(this); }
    public override EnumAppSide Side => EnumAppSide.Client;
    public long ElapsedMilliseconds => Host.Clock;
    public InputApi Input { get; } = new();
    public ITextureAtlasAPI EntityTextureAtlas { get; } = new TextureAtlas();
    public ITextureAtlasAPI ItemTextureAtlas { get; } = new TextureAtlas();
    public Tesselator Tesselator { get; }
    public RenderApi Render { get; } = new();
}

public class World : IWorldAccessor
{
    readonly CoreApi api;
    readonly Dictionary<AssetLocation, EntityProperties> entityTypes = new();
    public readonly Dictionary<AssetLocation, Item> Items = new();
    public readonly Dictionary<AssetLocation, Block> Blocks = new();
    public readonly Dictionary<BlockPos, Block> Placed = new();
    public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    public readonly Dictionary<string, InventoryBase> Inventories = new();
    public readonly HashSet<(string inv, int slot)> DirtySlots = new();
    public readonly HashSet<BlockPos> DirtyBlockEntities = new();
    public World(CoreApi api) { this.api = api; }

    /// <summary>
    /// Gives the world itself, while in the game this is a separate block accessor.
    /// </summary>
    public IWorldAccessor BlockAccessor => this;
    public ClaimApi Claims { get; } = new();
    /// <summary>
    /// Follows the host's Clock, which moves only on Host.Wait, while the game's clock runs on its
    /// own.
    /// </summary>
    public long ElapsedMilliseconds => api.Host.Clock;
    public IClientPlayer Player { get; set; }
    public Item GetItem(AssetLocation code) => Items.GetValueOrDefault(code);
    public Block GetBlock(AssetLocation code) => Blocks.GetValueOrDefault(code);
    public CollectibleObject GetCollectible(AssetLocation code) => (CollectibleObject)GetItem(code) ?? GetBlock(code);
    public BlockEntity GetBlockEntity(BlockPos pos) => BlockEntities.GetValueOrDefault(pos);

    /// <summary>
    /// Reads the entity type's JSON from the assets on the first request and caches the result,
    /// null included, keeping only client.shape.base; the game instead loads all entity types at
    /// startup.
    /// </summary>
    public EntityProperties GetEntityType(AssetLocation code)
    {
        if (entityTypes.TryGetValue(code, out var props)) return props;
        var j = api.Assets.TryGet(new AssetLocation(code.Domain, "entities/" + code.Path + ".json"))?.ToObject<JObject>();
        var shape = j?["client"]?["shape"]?["base"] is JToken b ? new AssetLocation((string)b) : null;
        return entityTypes[code] = j == null ? null : new EntityProperties { Client = new EntityClientProperties
        {
            Shape = new CompositeShape { Base = shape },
            LoadedShape = shape == null ? null : Shape.TryGet(api, new AssetLocation(shape.Domain, "shapes/" + shape.Path + ".json"))
        } };
    }

    public void PlaySoundAt(AssetLocation sound, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32)
        => api.Logger.Notification("sound {0} at the player", sound);
    public void PlaySoundAt(AssetLocation sound, double x, double y, double z, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32)
        => api.Logger.Notification("sound {0} at {1} {2} {3}", sound, x, y, z);

    // Only the server's changes are sent on; the host copies them to the client.
    public void MarkDirty(InventoryBase inv, int slot) { if (api.Side == EnumAppSide.Server && inv.InventoryID != null && slot >= 0) DirtySlots.Add((inv.InventoryID, slot)); }
    public void MarkDirty(BlockEntity be) { if (api.Side == EnumAppSide.Server) DirtyBlockEntities.Add(be.Pos); }
}

// Stand-in for the game's API objects, world, players, entities, block entities, maths and mod
// systems (Vintagestory.API.Common, .Common.Entities, .MathTools, .Server, .Client, GameContent).
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z, dimension;
        public BlockPos(int x, int y, int z, int dim = 0) { X = x; Y = y; Z = z; dimension = dim; }
        public override bool Equals(object o) => o is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}/{Y}/{Z}";
    }
    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d(double x = 0, double y = 0, double z = 0) { X = x; Y = y; Z = z; }
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    }
    /// <summary>
    /// Has no members here, unlike the game's Vec3f, which holds X, Y and Z as floats.
    /// </summary>
    public class Vec3f { }
    public class Size2i { public int Width, Height; }
}

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public EntityProperties Properties;
        public ITreeAttribute WatchedAttributes = new TreeAttribute();
        public EntityPos Pos = new();
        public ItemSlot LeftHandItemSlot;
    }
    public class EntityPos { public int Dimension; public Vintagestory.API.MathTools.Vec3d XYZ = new(); }
    public class EntityProperties { public EntityClientProperties Client; }
    public class EntityClientProperties { public CompositeShape Shape; public Shape LoadedShape; }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.MathTools;

    public enum EnumAppSide { Server, Client }
    public enum EnumBlockAccessFlags { Use = 2 }
    public static class Privilege { public const string gamemode = "gamemode", controlserver = "controlserver"; }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public class ModLoader
    {
        public readonly List<ModSystem> Systems = new();
        public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        AssetManager Assets { get; }
        Logger Logger { get; }
        ModLoader ModLoader { get; }
        NetworkApi Network { get; }
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        Entity Entity { get; }
        PlayerInventoryManager InventoryManager { get; }
        bool HasPrivilege(string privilege);
    }

    public class PlayerInventoryManager
    {
        public InventoryGeneric Hotbar, Character;
        /// <summary>
        /// Always the first hotbar slot here; in the game it is whichever hotbar slot the player
        /// has selected.
        /// </summary>
        public ItemSlot ActiveHotbarSlot => Hotbar[0];
        /// <summary>
        /// Only "hotbar" and "character" resolve here, and any other name gives null; the game also
        /// finds the player's other inventories, such as the backpack.
        /// </summary>
        public IInventory GetOwnInventory(string className) => className == "hotbar" ? Hotbar : className == "character" ? Character : null;
    }

    // One class serves both sides' copy of the player.
    public class Player : IServerPlayer, IClientPlayer
    {
        public string PlayerUID { get; init; }
        public Entity Entity { get; } = new();
        public PlayerInventoryManager InventoryManager { get; } = new();
        public readonly ICoreAPI Api;
    public readonly List<string> Privileges = new();
        /// <summary>
        /// Looks only in the Privileges list; in the game a player's role also grants privileges.
        /// </summary>
        public bool HasPrivilege(string privilege) => Privileges.Contains(privilege);
        public Player(string uid, ICoreAPI api)
        {
            PlayerUID = uid;
        Api = api;
            InventoryManager.Hotbar = new InventoryGeneric(10, "hotbar-" + uid, api);
            InventoryManager.Character = new InventoryGeneric(15, "character-" + uid, api);
            Entity.LeftHandItemSlot = new InventoryGeneric(1, "lefthand-" + uid, api)[0];
            Entity.Properties = api.World.GetEntityType(new AssetLocation("player"));
        }
    }

    public interface IWorldAccessor
    {
        IWorldAccessor BlockAccessor { get; }
        ClaimApi Claims { get; }
        long ElapsedMilliseconds { get; }
        IClientPlayer Player { get; }
        Item GetItem(AssetLocation code);
        Block GetBlock(AssetLocation code);
        BlockEntity GetBlockEntity(BlockPos pos);
        EntityProperties GetEntityType(AssetLocation code);
        void PlaySoundAt(AssetLocation sound, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32);
        void PlaySoundAt(AssetLocation sound, double x, double y, double z, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32);
    }

    // The spots the host has claimed, by owner UID; everything else is open to all.
    public class ClaimApi
    {
        public readonly Dictionary<BlockPos, string> Owners = new();
        /// <summary>
        /// Decides from Owners alone and ignores the flags and the player's privileges, while the
        /// game's land claims take both into account.
        /// </summary>
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags flags)
            => !Owners.TryGetValue(pos, out var uid) || uid == player?.PlayerUID;
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public virtual void Initialize(ICoreAPI api) { Api = api; }
        /// <summary>
        /// Only adds Pos to the server world's dirty set for Host.Sync to pick up; redrawOnClient
        /// and skipPlayer are ignored, while the game sends the block entity's data to clients.
        /// </summary>
        public void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => (Api?.World as World)?.MarkDirty(this);
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockUnloaded() { }
    }

    public interface IAttachableToEntity
    {
        bool IsAttachable(Entity toEntity, ItemStack itemStack);
        string GetCategoryCode(ItemStack stack);
        CompositeShape GetAttachedShape(ItemStack stack, string slotCode);
        string[] GetDisableElements(ItemStack stack);
        string[] GetKeepElements(ItemStack stack);
        string GetTexturePrefixCode(ItemStack stack);
        int RequiresBehindSlots { get; set; }
        void CollectTextures(ItemStack stack, Shape shape, string texturePrefixCode, Dictionary<string, CompositeTexture> intoDict);
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;

    public interface IWearableShapeSupplier { Shape GetShape(ItemStack stack, Entity forEntity, string texturePrefixCode); }

    // Packet 1000 opens the inventory for the sending player, 1001 closes it.
    public abstract class BlockEntityOpenableContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }
        public abstract bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos, api);
        }
        /// <summary>
        /// Packet ids below 1000, which the game hands to the inventory for slot actions, do
        /// nothing here.
        /// </summary>
        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid == 1000) Inventory.Open(player);
            if (packetid == 1001) Inventory.Close(player);
        }
    }
}

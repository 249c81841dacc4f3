// Stand-in for the game's collectibles, stacks, slots and inventories (Vintagestory.API.Common).
using System;
using System.Collections.Generic;
using System.Text;
using GameHost;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public class CompositeShape { public AssetLocation Base; }
public class CompositeTexture
{
    public AssetLocation Base;
    public CompositeTexture(AssetLocation loc) { Base = loc; }
}

public abstract class CollectibleObject
{
    public AssetLocation Code;
    public JsonObject Attributes = new(null);
    public CompositeShape Shape;
    public Dictionary<string, CompositeTexture> Textures = new();
    protected ICoreAPI api;

    public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
    public virtual void OnUnloaded(ICoreAPI api) { }
    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
}

public class Item : CollectibleObject { }

public class Block : CollectibleObject
{
    public string EntityClass;
    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
}

public class BlockSelection { public BlockPos Position; }

public class ItemStack
{
    public CollectibleObject Collectible;
    public int StackSize;
    public ITreeAttribute Attributes = new TreeAttribute();
    public ItemStack(CollectibleObject collectible, int stacksize = 1) { Collectible = collectible; StackSize = stacksize; }
    public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone() };
    public string GetName() => Lang.Get(Collectible.Code.Domain + ":" + (Collectible is Block ? "block-" : "item-") + Collectible.Code.Path);
}

public enum EnumMergePriority { AutoMerge }

public class ItemSlot
{
    public ItemStack Itemstack;
    public readonly InventoryBase Inventory;
    public ItemSlot(InventoryBase inventory) { Inventory = inventory; }
    public int StackSize => Itemstack?.StackSize ?? 0;
    public bool Empty => Itemstack == null;
    /// <summary>
    /// Every slot here holds at most 64 of anything. The game also limits a stack by the
    /// collectible's own MaxStackSize.
    /// </summary>
    public virtual int MaxSlotStackSize => 64;
    /// <summary>
    /// CanHold accepts any source, and CanTakeFrom below compares only the collectible, so stacks
    /// whose attributes differ still merge in this stub. The game merges only stacks whose
    /// attributes match.
    /// </summary>
    public virtual bool CanHold(ItemSlot sourceSlot) => true;
    // An empty slot takes anything; a filled one only more of the same item.
    public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => Itemstack == null || Itemstack.Collectible == sourceSlot?.Itemstack?.Collectible;

    public ItemStack TakeOut(int quantity)
    {
        if (Itemstack == null) return null;
        var taken = Itemstack.Clone();
        taken.StackSize = Math.Min(quantity, StackSize);
        Itemstack.StackSize -= taken.StackSize;
        if (Itemstack.StackSize <= 0) Itemstack = null;
        return taken;
    }

    // Moves up to quantity from this slot into target as a player's click does; gives the count moved.
    public int TryPutInto(ItemSlot target, int quantity)
    {
        if (Itemstack == null || !target.CanTakeFrom(this) || !target.CanHold(this)) return 0;
        int n = Math.Min(Math.Min(quantity, StackSize), target.MaxSlotStackSize - target.StackSize);
        if (n <= 0) return 0;
        var moved = TakeOut(n);
        if (target.Itemstack == null) target.Itemstack = moved; else target.Itemstack.StackSize += n;
        MarkDirty();
        target.MarkDirty();
        return n;
    }

    public virtual void MarkDirty() => Inventory?.DidModifyItemSlot(this);
}

public class ItemSlotSurvival : ItemSlot { public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { } }

public interface IInventory
{
    int Count { get; }
    ItemSlot this[int slotId] { get; }
}

public abstract class InventoryBase : IInventory
{
    public string InventoryID;
    public ICoreAPI Api;
    public readonly HashSet<string> OpenedBy = new();
    protected InventoryBase(string id, ICoreAPI api) { if (id != null) LateInitialize(id, api); }
    public abstract int Count { get; }
    public abstract ItemSlot this[int slotId] { get; }

    public virtual void LateInitialize(string inventoryID, ICoreAPI api)
    {
        InventoryID = inventoryID;
        Api = api;
        (api?.World as World)?.Inventories.TryAdd(inventoryID, this);
    }
    public int GetSlotId(ItemSlot slot) { for (int i = 0; i < Count; i++) if (this[i] == slot) return i; return -1; }
    // The packet the client sends to have the server open this inventory for the player.
    public object Open(IPlayer player) { OpenedBy.Add(player.PlayerUID); return InventoryID; }
    public void Close(IPlayer player) => OpenedBy.Remove(player.PlayerUID);
    public void DidModifyItemSlot(ItemSlot slot) => (Api?.World as World)?.MarkDirty(this, GetSlotId(slot));
}

public class InventoryGeneric : InventoryBase
{
    readonly ItemSlot[] slots;
    public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null) : base(invId, api)
    {
        slots = new ItemSlot[quantitySlots];
        for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlotSurvival(this);
    }
    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] => slots[slotId];
}

// An inventory of its own slots that nothing syncs.
public class DummyInventory : InventoryGeneric
{
    public DummyInventory(ICoreAPI api, int quantitySlots = 1) : base(quantitySlots, null, null) { Api = api; }
}

/*
 * Two slot kinds limit what the bench accepts: one takes a single tailored garment, and the other
 * takes only the materials Tailoring.MaterialOf recognises. Both check the incoming stack before
 * applying the base survival-slot rules.
 */
using LHHeraldry;
using Vintagestory.API.Common;

namespace TalbeMex.Garb {
    /// <summary>A single tailored garment only; the slot never holds a stack.</summary>
    public class ItemSlotGarment : ItemSlotSurvival {
        public ItemSlotGarment(InventoryBase inv) : base(inv) { }
        /// <summary>
        /// Stack size is fixed at 1, so at most one garment lies on the bench.
        /// </summary>
        public override int MaxSlotStackSize => 1;
        public override bool CanHold(ItemSlot src)
            => src?.Itemstack?.Collectible is ItemTailoredGarb && base.CanHold(src);
        public override bool CanTakeFrom(ItemSlot src, EnumMergePriority p = EnumMergePriority.AutoMerge)
            => src?.Itemstack?.Collectible is ItemTailoredGarb && base.CanTakeFrom(src, p);
    }

    /// <summary>Tailoring stock only (linen, twine, leather).</summary>
    public class ItemSlotTailorMat : ItemSlotSurvival {
        public ItemSlotTailorMat(InventoryBase inv) : base(inv) { }
        /// <summary>
        /// Because only recognised materials get in, everything in these slots counts toward
        /// MatStock.
        /// </summary>
        public override bool CanHold(ItemSlot src)
            => Tailoring.MaterialOf(src?.Itemstack) != null && base.CanHold(src);
        public override bool CanTakeFrom(ItemSlot src, EnumMergePriority p = EnumMergePriority.AutoMerge)
            => Tailoring.MaterialOf(src?.Itemstack) != null && base.CanTakeFrom(src, p);
    }
}

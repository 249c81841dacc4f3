/*
 * Holds the bench's inventory and runs the makeover on the server. The client dialog sends one of
 * three packets: the cut and colours, the front field, or the back mode with its field. Apply
 * checks the sender's dimension, distance and claim access, parses the tree and passes it to
 * ApplyDesign. ApplyDesign overlays the packet on the current design with Desired and refuses
 * foreign arms. It then prices the change with Tailoring.Make against the bench's own slots and,
 * only if the plan is Ok, consumes materials and dyes and writes the design to the stack.
 */
using System;
using System.Collections.Generic;
using LHCore.Ui;
using LHHeraldry;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TalbeMex.Garb {
    /// <summary>
    /// The tailor's bench: the garment lies on it for the makeover - cut, hem length,
    /// per-part dye and the front and back fields - paid from the bench's own material
    /// and dye slots. Every press is checked again on the server.
    /// </summary>
    public class BETailorTable : BlockEntityOpenableContainer {
        public const int PacketCut = 2101, PacketFront = 2102, PacketBack = 2103;
        /// <summary>
        /// Nine slots in all: 0 holds the garment, 1 and 2 hold materials, and 3 to 8 hold dyes.
        /// </summary>
        public const int MatFrom = 1, MatTo = 2, PaletteFrom = 3, PaletteSize = 6;
        /// <summary>
        /// Compared in squared form against the distance to the block centre, so the limit is 49.
        /// </summary>
        public const double MaxUseDist = 7;

        private readonly InventoryGeneric inventory;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "lhtailortable";
        private GuiDialogTailor dlg;

        public BETailorTable() {
            // The factory picks each slot's type from its index, following the layout above.
            inventory = new InventoryGeneric(PaletteFrom + PaletteSize, null, null,
                (id, inv) => id == 0 ? new ItemSlotGarment(inv)
                    : id <= MatTo ? new ItemSlotTailorMat(inv)
                    : new ItemSlotDye(inv));
        }

        public ItemSlot GarmentSlot => inventory[0];

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel) {
            // The server only reports the click as handled; the dialog and the open request are
            // client-side.
            if (Api.Side != EnumAppSide.Client) return true;
            // A second click while the dialog is open closes it.
            if (dlg != null) { dlg.TryClose(); return true; }
            GuiDialogTailor d = new(Lang.Get("talbemex:tailor-title"), Inventory, Pos, (ICoreClientAPI)Api);
            if (d.IsDuplicate) return true;
            dlg = d;
            // Clears dlg only if it still refers to this dialog, so a late close from an older
            // dialog cannot drop a newer one.
            d.OnClosed += () => { if (dlg == d) dlg = null; };
            d.TryOpen();
            ((ICoreClientAPI)Api).Network.SendPacketClient(Inventory.Open(byPlayer));
            ((ICoreClientAPI)Api).Network.SendBlockEntityPacket(Pos, 1000);
            return true;
        }

        // ---- button packets -> server: a whole candidate design, then the rules ---------

        public override void OnReceivedServerPacket(int packetid, byte[] data) {
            if (packetid == 1001) dlg?.TryClose();
            base.OnReceivedServerPacket(packetid, data);
        }
        public override void OnBlockBroken(IPlayer byPlayer = null) { dlg?.TryClose(); base.OnBlockBroken(byPlayer); }
        public override void OnBlockUnloaded() { dlg?.TryClose(); base.OnBlockUnloaded(); }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data) {
            // The three design packets are handled here, and every other packet goes to the base
            // container handling.
            if (packetid is PacketCut or PacketFront or PacketBack) { Apply(player, packetid, data); return; }
            base.OnReceivedClientPacket(player, packetid, data);
        }

        /// <summary>The cut keys only (the fields keep their own packets).</summary>
        public static byte[] CutPacket(GarbDesign d) {
            // Front and back are removed so a cut packet carries only cut and colours.
            TreeAttribute t = d.ToTree();
            t.RemoveAttribute("front");
            t.RemoveAttribute("back");
            return t.ToBytes();
        }
        /// <summary>Either branch's field ("lhbanner" tree, or empty to plain).</summary>
        public static byte[] FieldPacket(BannerDesign d) {
            TreeAttribute t = new();
            // A null design gives an empty tree, which Desired reads as clearing the field.
            d?.ToTree(t);
            return t.ToBytes();
        }
        /// <summary>The back's mode (same as the front, plain, or a design of its own)
        /// with its field.</summary>
        public static byte[] BackPacket(string mode, BannerDesign d) {
            TreeAttribute t = new();
            t.SetString("mode", mode);
            d?.ToTree(t);
            return t.ToBytes();
        }

        private void Apply(IPlayer player, int packetid, byte[] data) {
            // Does nothing on the client or for empty data.
            if (Api.Side != EnumAppSide.Server || data == null) return;
            // Ignored if the block at Pos is no longer this entity.
            if (Api.World.BlockAccessor.GetBlockEntity(Pos) != this) return;
            // The player must be in the same dimension and within MaxUseDist blocks of the block
            // centre.
            if (player?.Entity?.Pos is not { } ppos || ppos.Dimension != Pos.dimension
                || ppos.XYZ.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) > MaxUseDist * MaxUseDist)
                return;
            // Only players allowed to use the claimed spot.
            if (!Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use)) return;
            ITreeAttribute t;
            // Malformed bytes are dropped without any notice.
            try { t = TreeAttribute.CreateFromBytes(data); } catch (Exception) { return; }
            string err = ApplyDesign(player, packetid, t);
            // A refusal is sent back to the player as a notice; success sends nothing.
            if (err != null) LHNotice.SendText(player as IServerPlayer, "talbemex-tailor", err);
        }

        /// <summary>The desired design from a candidate packet: the current garment
        /// overlaid with only the keys that packet carries (a field press leaves the cut
        /// alone, and a cut press leaves the fields alone).</summary>
        public static GarbDesign Desired(GarbDesign cur, int packetid, ITreeAttribute t) {
            // Copies the current design through its tree, so editing d leaves cur unchanged for
            // the later comparison in Make.
            GarbDesign d = GarbDesign.FromTree(cur.ToTree());
            if (packetid == PacketCut) {
                GarbDesign c = GarbDesign.FromTree(t);
                // Cut and Colors are replaced as a whole, so a key the packet leaves out is
                // removed rather than kept.
                d.Cut.Clear();
                foreach (KeyValuePair<string, string> kv in c.Cut) d.Cut[kv.Key] = kv.Value;
                d.Colors.Clear();
                foreach (KeyValuePair<string, string> kv in c.Colors) d.Colors[kv.Key] = kv.Value;
            } else if (packetid == PacketFront) {
                // Without an "lhbanner" subtree the front is cleared.
                d.Front = t["lhbanner"] is ITreeAttribute ? Plainless(BannerDesign.FromTree(t)) : null;
            } else if (packetid == PacketBack) {
                // A missing mode is read as "design".
                string mode = t.GetString("mode", "design");
                if (mode == "same") {
                    // "same" drops the back's own mode and field.
                    d.BackOwn = false;
                    d.Back = null;
                } else {
                    d.BackOwn = true;
                    // "plain", or "design" without a field, gives the back its own mode with no
                    // field.
                    d.Back = mode == "plain" || !(t["lhbanner"] is ITreeAttribute) ? null
                        : Plainless(BannerDesign.FromTree(t));
                }
            }
            return d;
        }
        // A plain field counts as no field, so it compares the same as a garment without one.
        private static BannerDesign Plainless(BannerDesign d)
            => d != null && d.SameAs(new BannerDesign()) ? null : d;

        /// <summary>The server's acceptance rules, with the verdict (null when applied,
        /// a Lang string otherwise): foreign arms are refused, then the whole plan is
        /// recomputed from the server's own inventory and settles only if every material
        /// and dye can be met - so a failed press costs nothing and moves nothing.</summary>
        public string ApplyDesign(IPlayer player, int packetid, ITreeAttribute t) {
            ItemStack stack = GarmentSlot.Itemstack;
            // Returns the no-garment status when the slot is empty or holds something other than a
            // tailored garment.
            if (stack?.Collectible is not ItemTailoredGarb) return Lang.Get("talbemex:tailor-status-nogarment");
            GarbDesign cur = GarbDesign.FromStack(stack);
            GarbDesign desired = Desired(cur, packetid, t);
            bool admin = ArmsRegistry.IsAdmin(player);
            // A branch is checked only when the wanted field is new or its fingerprint differs
            // from the current one, so keeping arms already on the garment is never refused.
            foreach ((BannerDesign c, BannerDesign w) in new[] { (cur.Front, desired.Front), (cur.BackDrawn, desired.BackDrawn) })
                if (w != null && (c == null || c.Fingerprint != w.Fingerprint)
                    && ArmsRegistry.For(Api)?.Foreign(w, player?.PlayerUID, admin) is { } fi)
                    return ArmsRegistry.DenyText(fi);

            // Stock and palette come from the server's own slots, and fields are always included.
            Tailoring.Plan p = Tailoring.Make(cur, desired, Tailoring.MatStock(inventory, MatFrom, MatTo),
                                              Dyeing.Palette(inventory), true);
            // A failing plan returns its status text before anything is taken.
            if (!p.Ok) return Tailoring.StatusText(p, true);
            // Materials are taken before dyes, and the design is written only after both.
            Tailoring.ConsumeMat(inventory, MatFrom, MatTo, p);
            if (p.Dye.Count > 0) Dyeing.Consume(inventory, new Dyeing.Plan { Need = p.Dye });
            desired.WriteTo(stack);
            GarmentSlot.MarkDirty();
            // Marks the block entity dirty as well as the slot, so the changed stack is sent out.
            MarkDirty(true, null);
            Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"),
                                  Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5, null, true, 16f);
            return null;
        }
    }
}

/*
 * Makes a fabric garment draw itself from the design stored on its own stack. When worn, GetShape
 * asks GarbSystem to assemble a shape for that design, sized by FemaleSize for the wearer.
 * CollectTextures then composes every garb piece named in that shape's texture table into the
 * entity atlas and registers each one under the wearer's prefix. In hand or in inventory,
 * OnBeforeRender swaps in a mesh from GarbSystem, and GarbItemTextureSource resolves pieces in the
 * item atlas the same way. Every call reads the design from the stack again, and the client
 * releases the meshes on unload.
 */
using System.Collections.Generic;
using System.Text;
using LHHeraldry;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalbeMex.Garb {
    /// <summary>
    /// A single fabric garment. Its shape is assembled from the design on the stack, and
    /// the pieces of that shape are textures composed for that design.
    /// </summary>
    public class ItemTailoredGarb : Item, IAttachableToEntity, IWearableShapeSupplier {
        /// <summary>
        /// Looked up through the mod loader on every use instead of being stored in a field.
        /// </summary>
        private GarbSystem Sys => api.ModLoader.GetModSystem<GarbSystem>();

        // ---- look on the body ---------------------------------------------------

        public Shape GetShape(ItemStack stack, Entity forEntity, string texturePrefixCode) {
            GarbDesign d = GarbDesign.FromStack(stack);
            // Each piece's texture points at ComposedLoc for this same design, which is the
            // location CollectTextures makes sure is composed; the extra out result is discarded.
            return Sys.Assemble(d, piece => GarbSystem.ComposedLoc(piece, d), out _,
                                GarbSystem.FemaleSize(forEntity));
        }

        /// <summary>Client: register the composed parts of the assembled shape in the entity
        /// atlas.</summary>
        public void CollectTextures(ItemStack stack, Shape shape, string texturePrefixCode,
                                    Dictionary<string, CompositeTexture> intoDict) {
            // Nothing is registered on the server, or for a shape that has no texture table.
            if (api is not ICoreClientAPI capi || shape?.Textures == null) return;
            GarbDesign d = GarbDesign.FromStack(stack);
            foreach (KeyValuePair<string, AssetLocation> tex in shape.Textures) {
                // Only codes that PieceOfCode maps to a garb piece are handled; the shape's other
                // texture codes are not added to intoDict here.
                string piece = GarbSystem.PieceOfCode(tex.Key);
                if (piece == null) continue;
                // Composing comes before the entry is added, so the location the entry names
                // already exists in the entity atlas.
                Sys.EnsureComposed(capi, capi.EntityTextureAtlas, piece, d);
                // Keyed with the wearer's prefix and pointing at the location the shape already
                // names.
                intoDict[texturePrefixCode + tex.Key] = new CompositeTexture(tex.Value);
            }
        }

        public bool IsAttachable(Entity toEntity, ItemStack itemStack) => true;

        /// <summary>
        /// Yields null when the item has no attributes at all.
        /// </summary>
        public string GetCategoryCode(ItemStack stack) => Attributes?["clothescategory"].AsString();

        /// <summary>
        /// The attached shape is the item's fixed Shape; the design-dependent shape is the one
        /// GetShape supplies.
        /// </summary>
        public CompositeShape GetAttachedShape(ItemStack stack, string slotCode) => Shape;
        public string[] GetDisableElements(ItemStack stack) => Attributes?["disableElements"].AsArray<string>();
        public string[] GetKeepElements(ItemStack stack) => Attributes?["keepElements"].AsArray<string>();
        public string GetTexturePrefixCode(ItemStack stack) => null;

        public int RequiresBehindSlots { get; set; } = 0;

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack,
                                            EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) {
            base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
            // When GarbSystem returns a mesh for this stack it replaces the default model with
            // face culling off; with null the item renders as usual.
            MultiTextureMeshRef r = Sys.MeshFor(capi, this, itemstack);
            if (r != null) {
                renderinfo.ModelRef = r;
                renderinfo.CullFaces = false;
            }
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc,
                                             IWorldAccessor world, bool withDebugInfo) {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            GarbDesign d = GarbDesign.FromStack(inSlot.Itemstack);
            List<string> cut = new();
            // Lists every cut key whose value differs from its first option, plus the hem length
            // always. For example, a garment that is default except for short sleeves lists both
            // sleeves and len.
            foreach (string key in GarbDesign.Options.Keys)
                if (d[key] != GarbDesign.Options[key][0] || key == "len")
                    cut.Add(Lang.Get($"talbemex:garb-{key}-{d[key]}"));
            if (cut.Count > 0) dsc.AppendLine(Lang.Get("talbemex:garb-cut", string.Join(", ", cut)));
            // Counts as undyed only when there are no part colours and no front field; a back
            // field alone does not change this.
            if (d.Colors.Count == 0 && d.Front == null) dsc.AppendLine(Lang.Get("talbemex:garb-undyed"));
            if (d.Front != null) dsc.AppendLine(Lang.Get("talbemex:garb-front", d.Front.Blazon()));
            // The back line appears only when the back has its own mode; a null Back is then shown
            // as plain.
            if (d.BackOwn) dsc.AppendLine(Lang.Get("talbemex:garb-back",
                d.Back != null ? d.Back.Blazon() : Lang.Get("talbemex:garb-back-plain")));
        }

        public override void OnUnloaded(ICoreAPI api) {
            base.OnUnloaded(api);
            // Only the client holds meshes, so only the client disposes them.
            if (api is ICoreClientAPI capi)
                api.ModLoader.GetModSystem<GarbSystem>()?.DisposeMeshes(capi);
        }
    }

    /// <summary>Resolves the garment's item-shape textures in the item atlas: composed
    /// pieces for the design, the item's own source for the rest.</summary>
    public class GarbItemTextureSource : ITexPositionSource {
        private readonly ICoreClientAPI capi;
        private readonly GarbSystem sys;
        private readonly GarbDesign d;
        private readonly ITexPositionSource itemSource;

        public GarbItemTextureSource(ICoreClientAPI capi, GarbSystem sys, Item item, GarbDesign d) {
            this.capi = capi;
            this.sys = sys;
            this.d = d;
            // The item's ordinary texture source, used for codes that are not garb pieces.
            itemSource = capi.Tesselator.GetTextureSource(item);
        }

        public Size2i AtlasSize => capi.ItemTextureAtlas.Size;

        public TextureAtlasPosition this[string code] {
            get {
                string piece = GarbSystem.PieceOfCode(code);
                // Pieces are composed on demand for this design; if composing gives nothing, the
                // atlas's unknown texture is shown.
                if (piece != null)
                    return sys.EnsureComposed(capi, capi.ItemTextureAtlas, piece, d)
                        ?? capi.ItemTextureAtlas.UnknownTexturePosition;
                // Every non-piece code resolves to the item's "seraph" texture, whatever code was
                // asked for, and falls back to the unknown position.
                return itemSource["seraph"] ?? capi.ItemTextureAtlas.UnknownTexturePosition;
            }
        }
    }
}

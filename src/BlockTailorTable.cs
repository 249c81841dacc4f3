/*
 * Forwards right-clicks on the table to its BETailorTable, which opens the bench; without that
 * block entity the default block handling applies.
 */
using Vintagestory.API.Common;

namespace TalbeMex.Garb {
    /// <summary>
    /// The tailor's table block. Right-click opens the bench.
    /// </summary>
    public class BlockTailorTable : Block {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer,
                                                  BlockSelection blockSel) {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETailorTable be)
                return be.OnPlayerRightClick(byPlayer, blockSel);
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }
    }
}

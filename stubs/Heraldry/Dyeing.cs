// Stand-in for the maker's heraldry mod (LHHeraldry): dyes. A dye item is lhheraldry:dye-COLOUR
// and paints one layer.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace LHHeraldry;

public static class Dyeing
{
    public class Paint { public string Color; public int Layers; }
    public class Plan { public Dictionary<string, int> Need = new(); }

    public static string ColorOf(ItemStack s) => s?.Collectible?.Code is { Domain: "lhheraldry" } c && c.Path.StartsWith("dye-") ? c.Path[4..] : null;

    // One paint per slot holding a dye.
    public static List<Paint> Palette(InventoryBase inv)
        => Enumerable.Range(0, inv.Count).Select(i => inv[i].Itemstack).Where(s => ColorOf(s) != null)
            .Select(s => new Paint { Color = ColorOf(s), Layers = s.StackSize }).ToList();

    public static Dictionary<string, int> Stock(List<Paint> palette)
        => palette.GroupBy(p => p.Color).ToDictionary(g => g.Key, g => g.Sum(p => p.Layers));

    // One dye for each layer whose colour the new design sets or changes.
    public static Plan Make(BannerDesign from, BannerDesign to, List<Paint> palette)
    {
        var plan = new Plan();
        for (int i = 0; i < BannerDesign.Layers; i++)
        {
            string c = to.Color[i];
            if (c == null || !to.HasLayer(i) && i != 0) continue;
            if (from.Color[i] == c && (from.HasLayer(i) || i == 0)) continue;
            plan.Need[c] = plan.Need.GetValueOrDefault(c) + 1;
        }
        return plan;
    }

    public static string CostText(Plan p) => string.Join(", ", p.Need.Select(kv => Lang.Get("lhheraldry:cost-dye", kv.Value, BannerDesign.ColorName(kv.Key))));

    // Takes the plan's dyes from the dye slots, in slot order.
    public static void Consume(InventoryBase inv, Plan p)
    {
        foreach (var (color, n) in p.Need)
        {
            int left = n;
            for (int i = 0; i < inv.Count && left > 0; i++)
            {
                if (ColorOf(inv[i].Itemstack) != color) continue;
                left -= inv[i].TakeOut(left).StackSize;
                inv[i].MarkDirty();
            }
        }
    }
}

public class ItemSlotDye : ItemSlotSurvival
{
    public ItemSlotDye(InventoryBase inv) : base(inv) { }
    public override bool CanHold(ItemSlot src) => Dyeing.ColorOf(src?.Itemstack) != null && base.CanHold(src);
    public override bool CanTakeFrom(ItemSlot src, EnumMergePriority p = EnumMergePriority.AutoMerge) => Dyeing.ColorOf(src?.Itemstack) != null && base.CanTakeFrom(src, p);
}

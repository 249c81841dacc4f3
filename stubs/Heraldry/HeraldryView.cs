// Stand-in for the maker's heraldry mod (LHHeraldry): the arms editor that a dialog embeds. It
// keeps a working design, shows its blazon, dye cost and the slots, and offers take from hand,
// plain and apply.
using System;
using System.Collections.Generic;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using LHCore.Ui;
using Vintagestory.API.Config;

namespace LHHeraldry;

public class HeraldryView
{
    public static float TotalW => 920;
    public readonly Poke Poke = new();
    public int PaletteSlots;
    public bool FigureTiles, HasBanner, IsPole;
    public string SizeCode, BannerName;
    public BannerDesign Current = new();
    public List<Dyeing.Paint> Palette = new();
    public Func<int, Widget> SlotWidget;
    public Func<BannerDesign, string, int[]> Compose;
    public Action<BannerDesign> OnApply;
    public Func<BannerDesign> FromHand;
    public Func<List<BannerDesign>> LoadSaved;
    public Action<List<BannerDesign>> StoreSaved;
    BannerDesign working = new();

    // The working design starts again from Current.
    public void Reset() => working = Current.Clone();

    void Set(BannerDesign d) { working = d; Poke.Fire(); }

    public Widget Build()
    {
        var slots = new List<Widget>();
        for (int i = 0; i <= PaletteSlots; i++) slots.Add(SlotWidget?.Invoke(i));
        bool changed = !working.SameAs(Current);
        return W.Col(8,
            W.Txt(BannerName ?? ""),
            W.Txt(Lang.Get("lhheraldry:view-blazon", working.Blazon())),
            W.Txt(changed ? Lang.Get("lhheraldry:view-cost", Dyeing.CostText(Dyeing.Make(Current, working, Palette))) : Lang.Get("lhheraldry:view-worn")),
            W.Row(4, slots.ToArray()),
            W.Row(8,
                new Plate(Lang.Get("lhheraldry:view-fromhand"), () => { if (FromHand?.Invoke() is { } d) Set(d); }, HasBanner, null, null, 120, 34, 15),
                new Plate(Lang.Get("lhheraldry:view-plain"), () => Set(new BannerDesign()), HasBanner, null, null, 100, 34, 15),
                new Plate(Lang.Get("lhheraldry:view-apply"), () => OnApply?.Invoke(working), HasBanner && changed, null, null, 120, 34, 15)));
    }

    public void Dispose() { }
}

/*
 * Runs a tailoring-table dialog over a block inventory laid out as garment in slot 0, two material
 * slots at 1–2 and six palette slots at 3–8. The Cut tab edits a separate target design and sends
 * it with a hold-to-apply button, while the Front and Back tabs hand painting to two heraldry
 * views that send their own packets. Every rebuild first calls Sync, which refreshes both views
 * from the worn garment and swaps in a fresh target whenever the garment or its design changes.
 * The widget tree is rebuilt only when StateKey differs from the last build, and any poke bumps a
 * counter inside that key to force a rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using LHCore.Ui;
using LHHeraldry;
using Gui.Core.Layout;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using GLayout = Gui.Widgets.Layout;

namespace TalbeMex.Garb;

/// <summary>The tailor's table: dress the garment, cut the pattern from the materials, and take paint off a ready-made design to keep.</summary>
public class GuiDialogTailor : LhBlockDialog
{
    public override string DialogCode => "lhtailor";
    protected override string Title => title;

    /// <summary>
    /// Widths of the Cut tab's three columns; the footer spans the heraldry view's full width
    /// instead.
    /// </summary>
    const float LeftW = 250, MidW = 400, RightW = 250;
    static float TotalW => HeraldryView.TotalW;

    readonly string title;
    /// <summary>
    /// Controls the real table slots; previewCtl serves only the one-slot dummy inventory that
    /// holds the preview.
    /// </summary>
    readonly SlotController slots;
    readonly SlotController previewCtl;
    readonly Poke poke = new();
    readonly HeraldryView front, back;
    readonly DummyInventory previewInv;

    /// <summary>
    /// Which page BuildTabs shows: "cut", "front" or "back".
    /// </summary>
    string tab = "cut";
    /// <summary>What the cutting board would make if applied.</summary>
    GarbDesign target = new();
    /// <summary>
    /// Collectible code plus design key of the garment last synced, or null when the slot was
    /// empty; Sync compares against it to detect a new garment or design.
    /// </summary>
    string lastKey;
    /// <summary>
    /// Counts every poke from this dialog and both views, and enters StateKey so each poke changes
    /// the key and forces a rebuild.
    /// </summary>
    int pokes;

    public GuiDialogTailor(string title, InventoryBase inventory, BlockPos pos, ICoreClientAPI capi) : base(pos, inventory, capi)
    {
        this.title = title;
        // A duplicate dialog keeps every controller and view null, which is why OnGuiClosed uses
        // null-conditional calls.
        if (IsDuplicate) return;

        slots = new SlotController(capi);
        slots.WatchInventory(inventory);
        previewInv = new DummyInventory(capi, 1);
        previewCtl = new SlotController(capi);

        front = MakeView(BETailorTable.PacketFront);
        back = MakeView(BETailorTable.PacketBack);
        poke.AddListener(() => pokes++);
        front.Poke.AddListener(() => pokes++);
        back.Poke.AddListener(() => pokes++);

        Sync();
    }

    /// <summary>
    /// View index 0 maps to the garment slot and indices 1–6 map to inventory slots 3–8; for
    /// example, i = 4 gives slot 6. Applying does nothing without a garment. PacketFront carries a
    /// field packet and any other id sends a back packet in "design" mode.
    /// </summary>
    LHHeraldry.HeraldryView MakeView(int packet) => new()
    {
        PaletteSlots = BETailorTable.PaletteSize,
        FigureTiles = true,
        SlotWidget = i => W.Slot(Inventory[i == 0 ? 0 : 2 + i], slots),
        Compose = (d, size) => LHHeraldry.LHBannersSystem.Composer?.Compose(d, size),
        OnApply = d => { if (Inventory[0].Empty) return; capi.Network.SendBlockEntityPacket(BlockEntityPos, packet, packet == BETailorTable.PacketFront ? BETailorTable.FieldPacket(d) : BETailorTable.BackPacket("design", d)); },
        FromHand = FromHand,
        LoadSaved = () => SavedDesigns.Load(capi).List,
        StoreSaved = l => { var s = SavedDesigns.Load(capi); s.List = l; s.Store(capi); },
    };

    /// <summary>The design held in the left hand, else in the active hotbar slot, if it may be copied.</summary>
    BannerDesign FromHand()
    {
        var player = capi.World.Player;
        var held = player?.Entity?.LeftHandItemSlot?.Itemstack;
        // The left hand wins; the active hotbar slot is tried only when the left hand holds no
        // design.
        if (!BannerDesign.HasDesign(held)) held = player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
        if (!BannerDesign.HasDesign(held))
        {
            LHNotice.Show(capi, "talbemex-nohand", Lang.Get("talbemex:tailor-fromhand-none"));
            return null;
        }

        var design = BannerDesign.FromStack(held);
        var foreign = ArmsRegistry.Foreign(capi, design, player);
        // A null from ArmsRegistry.Foreign lets the copy through; otherwise the player gets the
        // deny text and nothing is copied.
        if (foreign == null) return design;
        LHNotice.Show(capi, "talbemex-armsforeign", ArmsRegistry.DenyText(foreign));
        return null;
    }

    /// <summary>The design displayed now: the genus's version of what is worn.</summary>
    GarbDesign Current => GarbDesign.FromStack(Inventory[0].Itemstack);

    /// <summary>A new garment — or a different design on it — starts a fresh target on both sheets.</summary>
    void Sync()
    {
        var stack = Inventory[0].Itemstack;
        var cur = Current;
        var key = stack == null ? null : stack.Collectible.Code + "|" + cur.Key;
        var size = cur["len"];
        // Runs on every rebuild, so palette, size and name on both sheets follow the slots even
        // when the target is kept.
        foreach (var (view, design) in new[] { (front, cur.Front), (back, cur.BackDrawn) })
        {
            view.Current = design ?? new BannerDesign();
            view.HasBanner = stack != null;
            view.SizeCode = GarbSystem.FieldSize(size);
            view.IsPole = false;
            view.BannerName = stack?.GetName();
            view.Palette = Dyeing.Palette(Inventory);
        }

        if (key != lastKey)
        {
            lastKey = key;
            // Round-tripping through the tree gives the target its own copy, so edits to it never
            // touch the design read from the stack.
            target = GarbDesign.FromTree(cur.ToTree());
            front.Reset();
            back.Reset();
        }
    }

    protected override Widget Body()
    {
        // Clearing the cached tree means a freshly opened body always builds once, even if the
        // state key matches the last one.
        built = null;
        return new Live(() =>
        {
            Sync();
            var s = StateKey();
            // Reuses the cached tree unless something in StateKey changed.
            if (built != null && s == builtKey) return built;
            builtKey = s;
            return built = BuildTabs();
        }, 150, poke);
    }

    string builtKey;
    Widget built;

    string StateKey()
    {
        var b = new System.Text.StringBuilder(160).Append(pokes).Append('|').Append(tab).Append('|').Append(lastKey).Append('|').Append(target.Key);
        // Starts at 1 because the garment is already covered by lastKey; material and palette
        // counts are included so a stack going from 3 to 2 items rebuilds the costs and tips.
        for (var i = 1; i < Inventory.Count; i++)
        {
            var sl = Inventory[i].Itemstack;
            b.Append('|').Append(sl?.Collectible.Code).Append(':').Append(sl?.StackSize);
        }
        foreach (var p in Dyeing.Palette(Inventory)) b.Append('|').Append(p.Color).Append(':').Append(p.Layers);
        return b.ToString();
    }

    Widget BuildTabs()
    {
        var tabs = W.Row(4, new LeatherTab(Lang.Get("talbemex:tailor-tab-cut"), tab == "cut", () => Tab("cut"), null),
            new LeatherTab(Lang.Get("talbemex:tailor-tab-front"), tab == "front", () => Tab("front"), null),
            new LeatherTab(Lang.Get("talbemex:tailor-tab-back"), tab == "back", () => Tab("back"), null));
        var page = tab == "front" ? front.Build() : tab == "back" ? BackTab() : CutTab();
        return W.Col(10, tabs, page);
    }

    void Tab(string t) { tab = t; Sfx.Tab(); poke.Fire(); }

    Widget BackTab()
    {
        var c = Current;
        var hasOne = !Inventory[0].Empty;
        // A back that is not its own mirrors the front; an own back with no design is plain.
        var txt = !c.BackOwn ? Lang.Get("talbemex:tailor-back-same") : c.Back == null ? Lang.Get("talbemex:tailor-back-plain") : Lang.Get("talbemex:tailor-back-own");
        var row = W.Row(8,
            W.Txt(txt, T.Body(15f, Pal.ParchmentDim)),
            new Plate(Lang.Get("talbemex:tailor-back-make-same"), () => SendBack("same"), hasOne && c.BackOwn,
                null, Lang.Get("talbemex:tailor-back-make-same-hint"), 140, 34, 15),
            new Plate(Lang.Get("talbemex:tailor-back-make-plain"), () => SendBack("plain"), hasOne && (c.Back != null || !c.BackOwn),
                null, Lang.Get("talbemex:tailor-back-make-plain-hint"), 120, 34, 15));

        return W.Col(8, row, back.Build());
    }

    void SendBack(string mode)
    {
        Sfx.Toggle();
        capi.Network.SendBlockEntityPacket(BlockEntityPos, BETailorTable.PacketBack, BETailorTable.BackPacket(mode, null));
    }

    Widget CutTab()
    {
        var stack = Inventory[0].Itemstack;
        var have = stack != null;
        var cur = Current;
        // The plan compares current with target against the stock in slots 1–2 and the dye
        // palette; Ok gates the apply button, and Changes gates undo and picks the footer colour.
        var plan = Tailoring.Make(cur, target, Tailoring.MatStock(Inventory, BETailorTable.MatFrom, BETailorTable.MatTo), Dyeing.Palette(Inventory), false);

        Widget preview;
        if (have)
        {
            // The preview writes the target onto a clone placed in the dummy inventory, so the
            // real garment is untouched; IgnorePointer keeps the preview slot from taking clicks.
            var show = stack.Clone();
            target.WriteTo(show);
            previewInv[0].Itemstack = show;
            preview = new IgnorePointer(true, W.Slot(previewInv[0], previewCtl, null, 200));
        }
        else
            preview = W.Box(206, 206, W.Mid(W.Txt(Lang.Get("talbemex:tailor-nogarment"), T.Centered(T.Body(14f, Pal.Muted)))));

        var left = W.Col(8,
            Head(Lang.Get("talbemex:tailor-garment"), LeftW),
            W.Row(10, W.Slot(Inventory[0], slots), new SizedBox(width: 188, child: W.Txt(have ? stack.GetName() : Lang.Get("talbemex:tailor-nogarment"), have ? T.Body(16f) : T.Body(14f, Pal.Muted)))),
            W.Well(W.Box(238, 206, W.Mid(preview)), 6, LeftW),
            Head(Lang.Get("talbemex:tailor-materials"), LeftW),
            W.Row(6, W.Slot(Inventory[1], slots), W.Slot(Inventory[2], slots), new SizedBox(width: 134, child: W.Txt(Lang.Get("talbemex:tailor-materials-hint"), T.Caption()))));

        var middle = new List<Widget>();
        foreach (var (part, words) in GarbDesign.Options)
        {
            middle.Add(Head(Lang.Get("talbemex:tailor-opt-" + part), MidW));
            var chips = new List<Widget>();
            // Fits four chips per row with three 4-pixel gaps: floor((400 − 12) / 4) = 97.
            var pw = (float)System.Math.Floor((MidW - 4 * 3) / 4);
            foreach (var v in words)
            {
                var on = target[part] == v;
                var now = cur[part] == v;
                var cost = Tailoring.PartCost(part, v);
                // The tip marks the worn option as current; any other option lists its material
                // costs, or adds nothing when it costs nothing.
                var tip = Lang.Get("talbemex:garb-" + part + "-" + v) + (now ? " — " + Lang.Get("talbemex:tailor-now") : cost.Count > 0 && !now ? " — " + string.Join(", ", cost.Select(c => Lang.Get("talbemex:tailor-cost-mat", c.Value, Tailoring.MatName(c.Key)))) : "");
                chips.Add(Choice(Lang.Get("talbemex:tailor-v-" + part + "-" + v), on, () =>
                {
                    Sfx.Toggle();
                    // Only the target changes here; nothing is sent until the hold button
                    // completes.
                    target.Cut[part] = v;
                    poke.Fire();
                }, pw, tip));
            }
            middle.Add(new SizedBox(width: MidW, child: new Wrap(FlexDirection.Horizontal, 4, 4, children: chips)));
        }

        var right = new List<Widget>();
        var stock = Dyeing.Stock(Dyeing.Palette(Inventory));
        foreach (var part in GarbDesign.ColorKeys)
        {
            if (part == "field" && cur.Front != null) continue; // the emblem's colours show on the Front sheet
            right.Add(Head(Lang.Get("talbemex:tailor-color-" + part), RightW));
            // Choices are "plain", then the worn colour, then each stocked dye, without repeats:
            // worn "red" with stock {red, blue} gives [plain, red, blue].
            var colors = new List<string> { "plain" };
            if (cur.Colors.TryGetValue(part, out var curCol) && !colors.Contains(curCol)) colors.Add(curCol);
            foreach (var c in stock.Keys) if (!colors.Contains(c)) colors.Add(c);
            var row = new List<Widget>();
            foreach (var c in colors)
            {
                target.Colors.TryGetValue(part, out var ds);
                // A part with no entry in the target counts as "plain".
                var got = (ds ?? "plain") == c;
                var tipText = c == "plain" ? Lang.Get("talbemex:tailor-color-plain") : c == curCol ? Lang.Get("talbemex:tailor-color-now", ColorName(c)) : Lang.Get("talbemex:tailor-color-tip", ColorName(c), stock.TryGetValue(c, out var q) ? q : 0);
                row.Add(Click(new Surface(got ? Looks.Selected : Looks.Slot, W.Mid(Swatch(c, 22, 16)), 32, 26), 32, 26, () =>
                {
                    Sfx.Toggle();
                    // Choosing plain removes the part's entry instead of storing "plain".
                    if (c == "plain") target.Colors.Remove(part); else target.Colors[part] = c;
                    poke.Fire();
                }, tipText));
            }
            right.Add(new SizedBox(width: RightW, child: new Wrap(FlexDirection.Horizontal, 3, 3, children: row)));
        }

        var patch = new List<Widget>();
        // The six palette slots are inventory slots 3–8, the same ones the heraldry views expose.
        for (var i = 0; i < BETailorTable.PaletteSize; i++) patch.Add(W.Slot(Inventory[BETailorTable.PaletteFrom + i], slots));
        right.Add(W.Gap(4));
        right.Add(Head(Lang.Get("talbemex:tailor-palette"), RightW));
        right.Add(new SizedBox(width: RightW, child: new Wrap(FlexDirection.Horizontal, 4, 4, children: patch)));

        var status = Tailoring.StatusText(plan, have);
        Widget hold = new HoldPlate(Lang.Get("talbemex:tailor-apply"), () =>
        {
            // Checks the garment slot again at send time, because it may have emptied after the
            // button was built.
            if (!Inventory[0].Empty) capi.Network.SendBlockEntityPacket(BlockEntityPos, BETailorTable.PacketCut, BETailorTable.CutPacket(target));
        }, plan.Ok, status, Lang.Get("lhcore:ui-hold-hint"), 200, 900);

        Widget bar = W.Row(8,
            new Plate(Lang.Get("talbemex:tailor-undo"), () => { target = GarbDesign.FromTree(cur.ToTree()); Sfx.Page(); poke.Fire(); }, plan.Changes, null, null, 110, 34, 15));

        Widget footer = W.Col(8,
            W.Rule(TotalW),
            new SizedBox(width: TotalW, child: W.Txt(status, T.Body(15f, plan.Ok ? Pal.ParchmentDim : have && !plan.Changes ? Pal.Muted : Pal.Danger))),
            new SizedBox(width: TotalW, child: new GLayout.Row(0, children: [bar, new Expanded(new SizedBox()), hold])));

        return W.Col(10,
            W.RowTop(20, left, new ScrollWell(W.Col(6, [.. middle]), MidW + 8, 430), W.Col(6, [.. right])),
            footer);
    }

    static Widget Head(string s, float width) => W.Col(0, W.Caps(s), W.Rule(width));

    /// <summary>A hex pick has no colour name; it shows as written.</summary>
    static string ColorName(string c) => c.StartsWith("#") ? c : BannerDesign.ColorName(c);

    /// <summary>A pick's own paint: a hex column, or the genus's plain.</summary>
    static Vector4 Rgba(string color)
    {
        // "plain" reaches the composer as null; a colour of 255, 128, 0 becomes roughly (1, 0.502,
        // 0, 1).
        var c = GarbComposer.Rgb(color == "plain" ? null : color);
        return new(c[0] / 255f, c[1] / 255f, c[2] / 255f, 1f);
    }

    static Widget Swatch(string color, float w, float h) => new Surface(new Look
    {
        Fill = Rgba(color), Radius = 2,
        Border = Pal.Hex("0e0b09", 0.7f), BorderW = 1,
    }, null, w, h);

    /// <summary>A cloth card with a bare hit slop around it: a rim of nothing between cards would let a miss fall between choices.</summary>
    static Widget Click(Widget face, float w, float h, System.Action tap, string tip)
        => W.Tip(new Stack([new IgnorePointer(true, face),
            new MouseRegion(new GestureDetector(new SizedBox(width: w, height: h, child: new Container(new BoxStyle { Color = Pal.A(Pal.Ink, 0.004f) })), _ => tap()), null, null, null, MouseCursor.LinkSelect)]), tip);

    /// <summary>A selectable chip.</summary>
    static Widget Choice(string label, bool on, System.Action tap, float w, string tip)
        => Click(new Surface(on ? Looks.Selected : Looks.Well, W.Mid(W.Txt(label, T.Centered(T.OneLine(T.Body(14f, on ? Pal.Parchment : Pal.ParchmentDim))))), w, 28), w, 28, tap, tip);

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        // Disposal is null-conditional because a duplicate dialog never created these objects.
        slots?.Dispose();
        previewCtl?.Dispose();
        front?.Dispose();
        back?.Dispose();
    }
}

// Stand-in for the maker's UI core (LHCore.Ui): the block dialog base, layout helpers, palette,
// looks, sounds (silent) and notices. The dialog reads as text for the host and lets it tap or
// hold the control (or the Nth of them) whose label or tip begins with given text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GameHost;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHCore.Ui;

public abstract class LhBlockDialog : IHostDialog
{
    protected readonly ICoreClientAPI capi;
    public InventoryBase Inventory { get; }
    public BlockPos BlockEntityPos { get; }
    // True when a dialog for the same position is already open.
    public bool IsDuplicate { get; }
    public abstract string DialogCode { get; }
    protected abstract string Title { get; }
    public event Action OnClosed;
    Widget body;
    List<IHostDialog> Open => ((ClientApi)capi).Dialogs;

    protected LhBlockDialog(BlockPos pos, InventoryBase inventory, ICoreClientAPI capi)
    {
        this.capi = capi;
        Inventory = inventory;
        BlockEntityPos = pos;
        IsDuplicate = Open.Any(d => d is LhBlockDialog o && o.BlockEntityPos.Equals(pos));
    }

    protected abstract Widget Body();

    public bool TryOpen()
    {
        if (IsDuplicate || Open.Contains(this)) return false;
        body ??= Body();
        Open.Add(this);
        return true;
    }

    public bool TryClose()
    {
        if (!Open.Remove(this)) return false;
        OnGuiClosed();
        OnClosed?.Invoke();
        return true;
    }

    // Tells the server that the player closed the block's inventory.
    public virtual void OnGuiClosed() => capi.Network.SendBlockEntityPacket(BlockEntityPos, 1001);

    public string Show()
    {
        var sb = new StringBuilder(Title).AppendLine();
        Lines(body, sb);
        return sb.ToString().TrimEnd();
    }

    static void Lines(Widget w, StringBuilder sb)
    {
        if (w.Tip != null || w.Act != null || w is SlotView)
        {
            var ctl = Controls(w, false, new List<string>()).Select(c => c.ctl).FirstOrDefault();
            sb.Append(string.Join(" ", Texts(w))).Append(w.Tip != null ? " — " + w.Tip : "");
            if (ctl != null) sb.Append(ctl.Hold ? " [hold]" : " [tap]").Append(ctl.Enabled ? "" : " (disabled)");
            sb.AppendLine();
            return;
        }
        if (w.Text != null) sb.AppendLine(w.Text);
        foreach (var k in w.Kids) Lines(k, sb);
    }

    static IEnumerable<string> Texts(Widget w) => (w.Text == null ? Enumerable.Empty<string>() : new[] { w.Text }).Concat(w.Kids.SelectMany(Texts));

    // Each control the pointer reaches, with the texts it answers to: its own label and tip and
    // those of the tip area around it.
    static IEnumerable<(Widget ctl, List<string> names)> Controls(Widget w, bool ignored, List<string> around)
    {
        ignored |= w.IgnoresPointer;
        if (w.Tip != null && w.Act == null) around = around.Append(w.Tip).Concat(Texts(w)).ToList();
        if (w.Act != null && !ignored) yield return (w, around.Append(w.Label).Append(w.Tip).Concat(Texts(w)).ToList());
        foreach (var k in w.Kids)
            foreach (var c in Controls(k, ignored, around)) yield return c;
    }

    // "TEXT #N" picks the Nth control that begins with TEXT, in the order Show lists them.
    public string Press(string text, bool hold)
    {
        var nth = Regex.Match(text, @"^(.*) #([1-9]\d{0,8})$");
        string find = nth.Success ? nth.Groups[1].Value : text;
        int skip = nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0;
        foreach (var (ctl, names) in Controls(body, false, new List<string>()))
        {
            if (!names.Any(n => n != null && n.StartsWith(find, StringComparison.OrdinalIgnoreCase)) || skip-- > 0) continue;
            if (!ctl.Enabled) return "Disabled: " + ctl.Text;
            if (ctl.Hold && !hold) return "Hold it to apply.";
            ctl.Act();
            return "Done: " + (ctl.Text ?? text);
        }
        return "No control begins with: " + text;
    }
}

public static class LHNotice
{
    public static void SendText(IServerPlayer player, string code, string text)
    {
        if (player is Player p) Show(((CoreApi)p.Api).Host.Client, code, text);
    }
    public static void Show(ICoreClientAPI capi, string code, string text) => ((ClientApi)capi).Host.Notice(code, text);
}

public class Poke
{
    readonly List<Action> listeners = new();
    public void AddListener(Action a) => listeners.Add(a);
    public void Fire() { foreach (var a in listeners) a(); }
}

public static class W
{
    public static Widget Row(float gap, params Widget[] kids) => new Row(gap, kids);
    public static Widget RowTop(float gap, params Widget[] kids) => new Row(gap, kids);
    public static Widget Col(float gap, params Widget[] kids) => new Col(gap, kids);
    public static Widget Txt(string text, TextStyle style = null) => new Txt(text);
    public static Widget Caps(string text) => new Txt(text.ToUpperInvariant());
    public static Widget Box(float w, float h, Widget child) => new SizedBox(w, h, child);
    public static Widget Mid(Widget child) => child;
    public static Widget Well(Widget child, float pad, float width) => child;
    public static Widget Gap(float size) => new SizedBox(size, size);
    public static Widget Rule(float width) => new SizedBox(width, 1);
    public static Widget Tip(Widget child, string tip) => new Widget(child) { Tip = tip };
    public static Widget Slot(ItemSlot slot, SlotController controller, Action onClick = null, float size = 48) => new SlotView(slot);
}

public class TextStyle { }
public static class T
{
    public static TextStyle Body(float size, Vector4? color = null) => new();
    public static TextStyle Caption() => new();
    public static TextStyle Centered(TextStyle s) => s;
    public static TextStyle OneLine(TextStyle s) => s;
}

public static class Pal
{
    public static readonly Vector4 Parchment = Hex("e8dcc0"), ParchmentDim = Hex("b8aa8c"), Muted = Hex("7a705e"), Danger = Hex("c04030"), Ink = Hex("0e0b09");
    public static Vector4 Hex(string hex, float alpha = 1) => new(Convert.ToInt32(hex[..2], 16) / 255f, Convert.ToInt32(hex[2..4], 16) / 255f, Convert.ToInt32(hex[4..6], 16) / 255f, alpha);
    public static Vector4 A(Vector4 c, float alpha) => new(c.X, c.Y, c.Z, alpha);
}

public class Look
{
    public Vector4 Fill, Border;
    public float Radius, BorderW;
}
public static class Looks { public static readonly Look Selected = new(), Slot = new(), Well = new(); }

// No sound here.
public static class Sfx
{
    public static void Tab() { }
    public static void Toggle() { }
    public static void Page() { }
}

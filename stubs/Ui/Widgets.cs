// Stand-in for the maker's widget library (namespaces Gui.*) and OpenTK.Mathematics.Vector4: no
// drawing; each widget keeps what it was given (texts, tips, children, enabled state, actions) so
// that the host can read a dialog as text and tap or hold its controls.
using System;
using System.Collections.Generic;
using System.Linq;
using LHCore.Ui;
using Vintagestory.API.Common;

namespace OpenTK.Mathematics
{
    /// <summary>
    /// Holds only the four float components; OpenTK's Vector4 also has arithmetic operators and
    /// helper members, and this stub has none of them.
    /// </summary>
    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }
}

namespace Gui.Core.Layout
{
    public enum FlexDirection { Horizontal }
}

namespace Gui.Widgets.Framework
{
    public class Widget
    {
        readonly Widget[] kids;
        public string Label, Tip;
        public Action Act;
        public bool Enabled = true, Hold, IgnoresPointer;
        public Widget(params Widget[] children) { kids = children?.Where(c => c != null).ToArray() ?? Array.Empty<Widget>(); }
        public virtual Widget[] Kids => kids;
        public virtual string Text => Label;
    }

    // Runs its builder each time it is read.
    public class Live : Widget
    {
        readonly Func<Widget> builder;
        public Live(Func<Widget> builder, int ms, Poke poke) { this.builder = builder; }
        public override Widget[] Kids => new[] { builder() };
    }
}

namespace Gui.Widgets.Painting
{
    using OpenTK.Mathematics;
    public class BoxStyle { public Vector4 Color; }
}

namespace Gui.Widgets.Basic
{
    using Gui.Widgets.Framework;
    using Gui.Widgets.Painting;

    public class SizedBox : Widget { public SizedBox(float width = 0, float height = 0, Widget child = null) : base(child) { } }
    public class Container : Widget { public Container(BoxStyle style, Widget child = null) : base(child) { } }
    public class Txt : Widget { public Txt(string text) { Label = text; } }
    // A look with the selected name reads as a ticked box.
    public class Surface : Widget
    {
        readonly Look look;
        public Surface(Look look, Widget child, float w, float h) : base(child) { this.look = look; }
        public override string Text => look == Looks.Selected ? "[x]" : null;
    }
    public class Plate : Widget
    {
        public Plate(string label, Action onTap, bool enabled, string icon, string tip, float w, float h, float fontSize)
        { Label = label; Act = onTap; Enabled = enabled; Tip = tip; }
    }
    public class HoldPlate : Widget
    {
        public HoldPlate(string label, Action onDone, bool enabled, string tip, string hint, float w, int holdMs)
        { Label = label; Act = onDone; Enabled = enabled; Tip = tip + " (" + hint + ")"; Hold = true; }
    }
    public class LeatherTab : Widget
    {
        public LeatherTab(string label, bool active, Action onTap, string icon) { Label = active ? label + " (open)" : label; Act = onTap; }
    }
}

namespace Gui.Widgets.Input
{
    using Gui.Widgets.Framework;
    public enum MouseCursor { LinkSelect }
    public class IgnorePointer : Widget { public IgnorePointer(bool ignoring, Widget child) : base(child) { IgnoresPointer = ignoring; } }
    public class GestureDetector : Widget { public GestureDetector(Widget child, Action<object> onTap) : base(child) { Act = () => onTap(null); } }
    public class MouseRegion : Widget { public MouseRegion(Widget child, Action onEnter, Action onExit, Action onHover, MouseCursor cursor) : base(child) { } }
}

namespace Gui.Widgets.Layout
{
    using Gui.Core.Layout;
    using Gui.Widgets.Framework;
    public class Row : Widget { public Row(float gap, params Widget[] children) : base(children) { } }
    public class Col : Widget { public Col(float gap, params Widget[] children) : base(children) { } }
    public class Stack : Widget { public Stack(params Widget[] children) : base(children) { } }
    public class Expanded : Widget { public Expanded(Widget child) : base(child) { } }
    public class Wrap : Widget { public Wrap(FlexDirection direction, float spacing, float runSpacing, List<Widget> children) : base(children.ToArray()) { } }
    public class ScrollWell : Widget { public ScrollWell(Widget child, float w, float h) : base(child) { } }
}

namespace Gui.Widgets.Inventory
{
    using Gui.Widgets.Framework;
    using Vintagestory.API.Client;

    public class SlotController : IDisposable
    {
        public readonly List<InventoryBase> Watched = new();
        public SlotController(ICoreClientAPI capi) { }
        public void WatchInventory(InventoryBase inv) => Watched.Add(inv);
        public void Dispose() => Watched.Clear();
    }

    // Shows what the slot holds when read.
    public class SlotView : Widget
    {
        readonly ItemSlot slot;
        public SlotView(ItemSlot slot) { this.slot = slot; }
        public override string Text => "slot: " + (slot.Empty ? "empty" : slot.StackSize + " x " + slot.Itemstack.GetName());
    }
}

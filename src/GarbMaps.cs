/*
 * Plain data holders for the garment maps read by GarbComposer. They hold a field with a z range,
 * a top and per-length hem depths, plus per-piece texture sizes whose rectangles map texels to
 * positions, faces, regions and cut flags.
 */
using System.Collections.Generic;

namespace TalbeMex.Garb;

public class GarbMaps
{
    public class FieldDef { public float z0, z1, top; public Dictionary<string, LenDef> LEN = new(); }
    public class LenDef { public float h2, bot; }
    public class PieceMap { public int w, h; public Rect[] rects = System.Array.Empty<Rect>(); }
    public class Rect
    {
        public int x, y, w, h;
        public string f, reg;
        public Flags fl;
        public float[] o, di, dj;
    }
    public class Flags { public string neck, hem; public int trimB, dag, hole; }

    public FieldDef field;
    public Dictionary<string, PieceMap> pieces = new();
}

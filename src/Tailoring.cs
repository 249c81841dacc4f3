/*
 * Prices a garment makeover and settles it against a bench's stock. Make compares the current and
 * target designs key by key and fills a Plan with material needs, dye needs and changed keys. It
 * then marks each material or dye that the given stock or palette cannot cover. MatStock sums a
 * slot range for that check, and ConsumeMat later takes exactly Plan.Mat from the same range, so a
 * caller must build the plan, check Ok and only then consume. StatusText turns a plan into a
 * single message, reporting the first blocking problem in a fixed order.
 */
using System;
using System.Collections.Generic;
using LHHeraldry;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace TalbeMex.Garb {
    /// <summary>
    /// The styling rules. Cut changes take their materials; recolouring is dye-only and
    /// free of cloth. A makeover is one transaction: if anything cannot be met, the
    /// garment stays as it was.
    /// </summary>
    public static class Tailoring {
        public const string Linen = "linen";
        public const string Twine = "twine";
        public const string Leather = "leather";

        /// <summary>
        /// Only "game"-domain items count: linen-* is linen, flaxtwine is twine and
        /// leather-normal-* is leather. Everything else, including a null stack, gives null, so it
        /// is neither counted as stock nor accepted by the material slots.
        /// </summary>
        public static string MaterialOf(ItemStack st) => st?.Collectible?.Code is { Domain: "game" } c
            ? c.Path.StartsWith("linen-") ? Linen
            : c.Path == "flaxtwine" ? Twine
            : c.Path.StartsWith("leather-normal-") ? Leather : null
            : null;

        public static readonly string[] Materials = { Linen, Twine, Leather };

        /// <summary>The materials the part being put on costs: a tier 1 linen 1 twine; a
        /// shoulder cap 1+1, a pelerine 2 linen 1 twine; a short sleeve 1+1, an elbow sleeve
        /// 2+1, a hanging sleeve 2+2; closed sides 1+1, laced sides 2 twine; a collar 1+1;
        /// a leather belt 1 leather, a rope 2 twine, a sash 1 linen.</summary>
        public static Dictionary<string, int> PartCost(string key, string value) {
            // Key and value pairs not listed, such as default options, cost nothing and return an
            // empty map.
            Dictionary<string, int> c = new();
            // Unlike the static Add below, this local Add has no guard against non-positive
            // amounts.
            void Add(string m, int n) => c[m] = (c.TryGetValue(m, out int w) ? w : 0) + n;
            switch (key + ":" + value) {
                case "tier:under": case "tier:split":
                    Add(Linen, 1); Add(Twine, 1); break;
                case "shoulders:caps":
                    Add(Linen, 1); Add(Twine, 1); break;
                case "shoulders:pelerine": case "shoulders:pelerine-dagged":
                    Add(Linen, 2); Add(Twine, 1); break;
                case "sleeves:short":
                    Add(Linen, 1); Add(Twine, 1); break;
                case "sleeves:elbow":
                    Add(Linen, 2); Add(Twine, 1); break;
                case "sleeves:hanging":
                    Add(Linen, 2); Add(Twine, 2); break;
                case "sides:closed":
                    Add(Linen, 1); Add(Twine, 1); break;
                case "sides:laced":
                    Add(Twine, 2); break;
                case "neck:collar":
                    Add(Linen, 1); Add(Twine, 1); break;
                case "belt:leather":
                    Add(Leather, 1); break;
                case "belt:rope":
                    Add(Twine, 2); break;
                case "belt:sash":
                    Add(Linen, 1); break;
            }
            return c;
        }

        private static void Add(Dictionary<string, int> d, string k, int n) {
            // Non-positive amounts are skipped, so a hem made shorter adds no entry instead of a
            // zero or negative one.
            if (n > 0) d[k] = (d.TryGetValue(k, out int w) ? w : 0) + n;
        }

        /// <summary>
        /// Hem steps are index differences in this list; a length not in the list gets index -1.
        /// </summary>
        private static readonly string[] LenOrder = { "short", "knee", "long" };

        /// <summary>The full transaction: cut parts at their materials, hem length 1 linen
        /// 1 twine per step up, one dye per changed colour and, with <paramref name="withFields"/>,
        /// the dyes for the front and back fields. Affordability is checked against the given
        /// stock and palette.</summary>
        public static Plan Make(GarbDesign cur, GarbDesign target,
                                Dictionary<string, int> matStock, List<Dyeing.Paint> palette, bool withFields) {
            Plan p = new() { Result = target };
            // Only the cut keys in GarbDesign.Options are priced, and each differing key is
            // recorded in Changed even when it costs nothing.
            foreach (string key in GarbDesign.Options.Keys) {
                string from = cur[key], to = target[key];
                if (from == to) continue;
                p.Changed.Add(key);
                if (key == "len") {
                    // From knee to long is 2 - 1 = 1 step, costing 1 linen and 1 twine; from long
                    // to short is -2, so it is free.
                    int n = Array.IndexOf(LenOrder, to) - Array.IndexOf(LenOrder, from);
                    if (n > 0) { Add(p.Mat, Linen, n); Add(p.Mat, Twine, n); }
                    continue;
                }
                // Only the new part is charged, and nothing is refunded for the part it replaces.
                foreach (KeyValuePair<string, int> c in PartCost(key, to)) Add(p.Mat, c.Key, c.Value);
            }
            // Dye per changed colour key.
            foreach (string key in GarbDesign.ColorKeys) {
                cur.Colors.TryGetValue(key, out string was);
                target.Colors.TryGetValue(key, out string now);
                // Adding, changing and removing a colour all count as changes, but only a colour
                // set to a dye costs one of that dye; removing a colour is free.
                if (was == now) continue;
                p.Changed.Add("c." + key);
                if (now != null) Add(p.Dye, now, 1);
            }
            // Fields: the dyes each changed branch needs; foreign arms are refused by the caller.
            if (withFields) {
                // A missing field is compared as a new empty BannerDesign, so adding a field costs
                // its full dyes and removing one goes through the same Dyeing.Make.
                BannerDesign blank = new();
                if (!Same(cur.Front, target.Front)) {
                    p.Changed.Add("front");
                    foreach (KeyValuePair<string, int> c in
                             Dyeing.Make(cur.Front ?? blank, target.Front ?? blank, palette).Need)
                        Add(p.Dye, c.Key, c.Value);
                }
                // The back counts as changed when its mode flips even if the drawn field stays
                // equal, as when switching from same-as-front to its own copy of the same arms.
                if (cur.BackOwn != target.BackOwn || !Same(cur.BackDrawn, target.BackDrawn)) {
                    p.Changed.Add("back");
                    foreach (KeyValuePair<string, int> c in
                             Dyeing.Make(cur.BackDrawn ?? blank, target.BackDrawn ?? blank, palette).Need)
                        Add(p.Dye, c.Key, c.Value);
                }
            }
            // A material is missing when it is absent from the stock or short of the amount
            // needed; Mat is keyed by material, so each one is reported at most once.
            foreach (KeyValuePair<string, int> c in p.Mat)
                if (!matStock.TryGetValue(c.Key, out int have) || have < c.Value) p.MissingMat.Add(c.Key);
            // Dyes are checked the same way, against per-colour totals summed from the palette.
            Dictionary<string, int> dye = Dyeing.Stock(palette);
            foreach (KeyValuePair<string, int> c in p.Dye)
                if (!dye.TryGetValue(c.Key, out int have) || have < c.Value) p.MissingDye.Add(c.Key);
            return p;
        }

        /// <summary>
        /// Two nulls are the same, a null and a design are not, and otherwise SameAs decides.
        /// </summary>
        public static bool Same(BannerDesign a, BannerDesign b)
            => ReferenceEquals(a, null) ? ReferenceEquals(b, null)
                : !ReferenceEquals(b, null) && a.SameAs(b);

        /// <summary>Material stock of the given slots, summed by material.</summary>
        public static Dictionary<string, int> MatStock(InventoryBase inv, int from, int to) {
            Dictionary<string, int> s = new();
            // The range is inclusive and clipped to the inventory size; empty slots and
            // non-material slots add nothing.
            for (int i = from; i <= to && i < inv.Count; i++) {
                string m = MaterialOf(inv[i].Itemstack);
                if (m != null) s[m] = s.TryGetValue(m, out int c) ? c + inv[i].StackSize : inv[i].StackSize;
            }
            return s;
        }

        /// <summary>Spends a plan's material from the given slots.</summary>
        public static void ConsumeMat(InventoryBase inv, int from, int to, Plan p) {
            foreach (KeyValuePair<string, int> cost in p.Mat) {
                int left = cost.Value;
                // Slots are drained in index order until the cost is met. If the stock runs short
                // the loop simply stops, which is why callers must check the plan first.
                for (int i = from; i <= to && i < inv.Count && left > 0; i++) {
                    if (MaterialOf(inv[i].Itemstack) != cost.Key) continue;
                    int take = Math.Min(left, inv[i].StackSize);
                    inv[i].TakeOut(take);
                    inv[i].MarkDirty();
                    left -= take;
                }
            }
        }

        public static string MatName(string m) => Lang.Get($"talbemex:tailor-mat-{m}");

        public static string CostText(Plan p) {
            // Each material is shown as its amount and name, and the dye cost is appended once at
            // the end.
            List<string> parts = new(System.Linq.Enumerable.Select(p.Mat,
                kv => Lang.Get("talbemex:tailor-cost-mat", kv.Value, MatName(kv.Key))));
            if (p.Dye.Count > 0) parts.Add(Dyeing.CostText(new Dyeing.Plan { Need = p.Dye }));
            return string.Join(", ", parts);
        }

        /// <summary>Why a plan does not settle, or what it costs.</summary>
        public static string StatusText(Plan p, bool hasGarment) {
            // Checks run in a fixed order: no garment, missing materials, missing dyes, no change,
            // then free or priced, and only the first reason that applies is shown.
            if (!hasGarment) return Lang.Get("talbemex:tailor-status-nogarment");
            if (p.MissingMat.Count > 0)
                return Lang.Get("talbemex:tailor-status-needmat",
                    string.Join(", ", System.Linq.Enumerable.Select(p.MissingMat, MatName)));
            if (p.MissingDye.Count > 0)
                return Lang.Get("talbemex:tailor-status-needdye",
                    string.Join(", ", System.Linq.Enumerable.Select(p.MissingDye, BannerDesign.ColorName)));
            if (!p.Changes) return Lang.Get("talbemex:tailor-status-nochange");
            // A change can be free, for example removing a colour or shortening the hem.
            return p.Mat.Count == 0 && p.Dye.Count == 0
                ? Lang.Get("talbemex:tailor-status-free") : Lang.Get("talbemex:tailor-status-ready", CostText(p));
        }

        public class Plan {
            public GarbDesign Result;
            public readonly Dictionary<string, int> Mat = new();
            public readonly Dictionary<string, int> Dye = new();
            public readonly List<string> MissingMat = new();
            public readonly List<string> MissingDye = new();
            public readonly List<string> Changed = new();
            public bool Changes => Changed.Count > 0;
            /// <summary>
            /// Requires at least one change and nothing missing, so an unchanged design never
            /// settles even though it costs nothing.
            /// </summary>
            public bool Ok => Changes && MissingMat.Count == 0 && MissingDye.Count == 0;
        }
    }
}

/*
 * Registers the tabard item and tailor table classes, loads a per-piece colour map and named
 * presets from assets, and serves the /lhgarb command, which edits the GarbDesign stored on the
 * held stack. On the client a design becomes textures and a mesh. Assemble clones each piece shape
 * and renames that piece's texture to a code carrying the design hash. EnsureComposed paints the
 * matching ComposedLoc into the atlas from the piece grain and the heraldic field images. MeshFor
 * merges the assembled tabard into the wearer's shape and uploads it. Piece shapes, grains and
 * field images are cached under one lock; meshes are cached by item code and design key and freed
 * on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LHHeraldry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TalbeMex.Garb
{
    // Собираемый табард: команда /lhgarb и пресеты, выкройка по деталям,
    // составные текстуры с гербами спереди и сзади, сетка предмета.
    // Коды деталей — с хэшем дизайна (lhgarb-body-1a2b3c4d).
    public class GarbSystem : ModSystem
    {
        /// <summary>
        /// Codes are Prefix + piece + "-" + hash, and PieceOfCode strips a fixed nine-character
        /// dash-and-hash tail, so the two must stay in step.
        /// </summary>
        public const string Prefix = "lhgarb-";

        /// <summary>
        /// Set in both Start and AssetsLoaded; Part and the asset reads go through it.
        /// </summary>
        ICoreAPI api;
        /// <summary>
        /// Created lazily by FieldImg on first use, under partLock.
        /// </summary>
        BannerPainter painter;

        // Карта раскраски деталей (config/garb-tabard.json)
        public GarbMaps Maps { get; private set; }
        /// <summary>
        /// Keyed by the preset file's top-level names; these are the names the preset subcommand
        /// accepts.
        /// </summary>
        public Dictionary<string, JObject> Presets { get; private set; } = new Dictionary<string, JObject>();

        /// <summary>
        /// Start runs on both sides, so the item, block and block-entity classes resolve on client
        /// and server alike.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.RegisterItemClass("talbemex.TailoredGarb", typeof(ItemTailoredGarb));
            // стол портного
            api.RegisterBlockClass("talbemex.TailorTable", typeof(BlockTailorTable));
            api.RegisterBlockEntityClass("talbemex.TailorTable", typeof(BETailorTable));
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            this.api = api;
            // The map and the presets are read in separate try blocks, so a broken map still lets
            // presets load; Maps then stays null and EnsureComposed falls back to the bare grain.
            try
            {
                Maps = api.Assets.TryGet(new AssetLocation("talbemex", "config/garb-tabard.json"), true)?.ToObject<GarbMaps>();
            }
            catch (Exception e) { api.Logger.Error("[talbemex] карта деталей табарда не прочиталась: {0}", e.Message); }
            try
            {
                // пресеты: отдельный файл, каждый верхний ключ-объект — один пресет
                JObject all = api.Assets.TryGet(new AssetLocation("talbemex", "config/garb-presets.json"), true)?.ToObject<JObject>();
                // Top-level values that are not objects are skipped without a warning.
                if (all != null) foreach (KeyValuePair<string, JToken> kv in all)
                    if (kv.Value is JObject o) Presets[kv.Key] = o;
            }
            catch (Exception e) { api.Logger.Warning("[talbemex] пресеты табарда не прочитались: {0}", e.Message); }
            if (Maps == null) api.Logger.Warning("[talbemex] нет assets/talbemex/config/garb-tabard.json — табард будет без раскраски");
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            CommandArgumentParsers p = sapi.ChatCommands.Parsers;
            // OptionalAll gathers everything after the command into one string, read back as
            // args[0]; use needs the gamemode privilege and a player caller.
            sapi.ChatCommands.Create("lhgarb")
                .WithDescription("Собираемый табард в руке: показать рисунок, задать крой и цвета (key=value…), пресет, сброс")
                .RequiresPrivilege(Privilege.gamemode)
                .RequiresPlayer()
                .WithArgs(p.OptionalAll("args"))
                .HandleWith(Command);
        }

        TextCommandResult Command(TextCommandCallingArgs args)
        {
            // Only the active hotbar slot is edited; the off hand is read only as a banner source.
            ItemSlot slot = args.Caller.Player?.InventoryManager?.ActiveHotbarSlot;
            if (slot?.Itemstack?.Collectible is not ItemTailoredGarb)
                return TextCommandResult.Error("Возьмите собираемый табард в руку.");
            // With nothing typed, args[0] can be null and becomes an empty spec.
            string spec = (args[0] as string ?? "").Trim();
            GarbDesign d = GarbDesign.FromStack(slot.Itemstack);
            // A bare command returns before WriteTo, so the stack is only described, never
            // rewritten.
            if (spec.Length == 0) return TextCommandResult.Success(Describe(d));
            // Words split on spaces, so no value can contain a space.
            string[] parts = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            List<string> bad = new List<string>();
            // reset and preset count only as the first word, and the rest of the line is then
            // ignored; "reset c.left=#ff0000" gives a blank design.
            if (parts[0] == "reset") d = new GarbDesign();
            else if (parts[0] == "preset")
            {
                // пресет — те же пары «ключ=значение», что ниже, только из JSON,
                // с цветами по именам деталей: {"c":{"left":"#aa1111"}}
                JObject pr;
                // A missing or unknown preset name fails before any write, listing the known
                // names.
                if (parts.Length < 2 || !Presets.TryGetValue(parts[1], out pr))
                    return TextCommandResult.Error("Пресеты: " + string.Join(", ", Presets.Keys));
                // A preset replaces the held design wholesale instead of layering onto it.
                d = FromPreset(pr, bad);
            }
            else foreach (string part in parts)
            {
                // герб со знамени в левой руке: снимок рисунка, не ссылка —
                // знамя потом можно убрать
                int ieq0 = part.IndexOf('=');
                // Only the "offhand" value is handled here; front=none, back=same and the like
                // fall through to d.Set.
                if (ieq0 > 0 && part.Substring(ieq0 + 1) == "offhand" && (part.StartsWith("front=") || part.StartsWith("back=")))
                {
                    ItemStack offhand = args.Caller.Player.Entity?.LeftHandItemSlot?.Itemstack;
                    // A missing or blank banner is reported, but the other words on the line still
                    // apply.
                    if (!BannerDesign.HasDesign(offhand)) { bad.Add(part + " (в левой руке нет знамени с рисунком)"); continue; }
                    BannerDesign banner = BannerDesign.FromStack(offhand);
                    // Setting the back also sets BackOwn, which makes Back override the "same as
                    // front" default.
                    if (part.StartsWith("front=")) d.Front = banner;
                    else { d.BackOwn = true; d.Back = banner; }
                    continue;
                }
                int ieq = part.IndexOf('=');
                // неизвестное слово обратно текстом — быстрее, чем гадать, какой
                // ключ там ждался
                if (!(ieq > 0 && d.Set(part.Substring(0, ieq), part.Substring(ieq + 1)))) bad.Add(part);
            }
            // The design is written even when some words failed, so the accepted ones take effect.
            d.WriteTo(slot.Itemstack);
            slot.MarkDirty();
            return TextCommandResult.Success((bad.Count > 0 ? "Не понял: " + string.Join(" ", bad) + "\n" : "") + Describe(d));
        }

        // Пресет: «front»/«back» — JSON-дизайн знамени, прочие объекты — пары
        // {"деталь": "#цвет"} под приставкой своего ключа («c» → «c.»),
        // остальное — пары {ключ: значение}.
        public static GarbDesign FromPreset(JObject pr, List<string> bad)
        {
            GarbDesign d = new GarbDesign();
            foreach (KeyValuePair<string, JToken> kv in pr)
            {
                if (kv.Key == "front" || kv.Key == "back")
                {
                    if (kv.Value is JObject o)
                    {
                        // The preset's banner object is converted once, when the preset is
                        // applied.
                        BannerDesign bd = HeraldryFromJson(o);
                        if (kv.Key == "front") d.Front = bd;
                        else { d.BackOwn = true; d.Back = bd; }
                        continue;
                    }
                }
                if (kv.Value is JObject cs)
                {
                    // пары деталей объектом тем же проходом, что пакет «ключ=значение»
                    string pre = kv.Key == "c" ? "c." : kv.Key + ".";
                    foreach (KeyValuePair<string, JToken> c in cs)
                        if (!d.Set(pre + c.Key, (string)c.Value)) bad?.Add(pre + c.Key);
                    continue;
                }
                if (!d.Set(kv.Key, (string)kv.Value)) bad?.Add(kv.Key);
            }
            return d;
        }

        // JSON-дизайн знамени из пресета: плоские ключи lhheraldry складываются
        // в дерево «lhbanner», как в стеке знамени
        public static BannerDesign HeraldryFromJson(JObject j)
        {
            TreeAttribute ta = new TreeAttribute();
            foreach (KeyValuePair<string, JToken> kv in j)
            {
                if (kv.Value.Type == JTokenType.Boolean) ta.SetBool(kv.Key, (bool)kv.Value);
                else ta.SetString(kv.Key, (string)kv.Value);
            }
            // Wrapping the tree under "lhbanner" gives FromTree the same layout it reads from a
            // banner stack.
            return BannerDesign.FromTree(new TreeAttribute { ["lhbanner"] = ta });
        }

        /// <summary>
        /// Builds the reply: every option with its current value, any colour overrides, front and
        /// back blazons, then a key reference.
        /// </summary>
        static string Describe(GarbDesign d)
        {
            string s = string.Join(" ", GarbDesign.Options.Keys.Select(k => k + "=" + d[k]));
            if (d.Colors.Count > 0) s += " " + string.Join(" ", d.Colors.Select(kv => "c." + kv.Key + "=" + kv.Value));
            if (d.Front != null) s += "\nСпереди: " + d.Front.Blazon();
            // The back has three states: BackOwn false mirrors the front, BackOwn with a null Back
            // is plain, and otherwise the back shows its own blazon.
            s += "\nСзади: " + (!d.BackOwn ? "как спереди" : d.Back == null ? "гладко" : d.Back.Blazon());
            return s + "\nКлючи: "
                + string.Join(", ", GarbDesign.Options.Select(kv => kv.Key + " (" + string.Join("/", kv.Value) + ")"))
                + "; c.{"+string.Join(",", GarbDesign.ColorKeys)+"}=#rrggbb; front=offhand|none (герб со знамени в левой руке), back=offhand|same|none";
        }

        // Локейшен составной текстуры — однозначная функция от детали и дизайна,
        // так что атлас и сетка связываются без обмена списками
        public static AssetLocation ComposedLoc(string piece, GarbDesign d) { return new AssetLocation("talbemex", "garb-composed/" + piece + "-" + d.Hash); }

        /// <summary>
        /// Stacks with the same design share a hash and therefore one texture code and one atlas
        /// entry per piece.
        /// </summary>
        public static string CodeOf(string piece, GarbDesign d) { return Prefix + piece + "-" + d.Hash; }

        /// <summary>
        /// Inverse of CodeOf: "lhgarb-body-1a2b3c4d" has length 20, and removing the 7-character
        /// prefix and the 9-character tail leaves "body".
        /// </summary>
        public static string PieceOfCode(string code)
        {
            // Returns null for foreign codes and for codes too short to hold a piece name before
            // the tail.
            if (code == null || !code.StartsWith(Prefix) || code.Length <= Prefix.Length + 9) return null;
            return code.Substring(Prefix.Length, code.Length - Prefix.Length - 9);
        }

        // ---------------------------------------------------------------
        // Шейп
        // ---------------------------------------------------------------

        readonly Dictionary<string, Shape> parts = new Dictionary<string, Shape>();
        // Детали под женскую модель (fseraph) — свои шейпы по размеру
        // (shapes/garb/tabard/fseraph/<размер>/); нет такого — общий шейп детали
        Shape Part(string piece, string size = null)
        {
            lock (partLock)
            {
                // Sized and general shapes are cached under different keys, such as "s/body" and
                // "body".
                string k = size == null ? piece : size + "/" + piece;
                Shape s;
                if (parts.TryGetValue(k, out s)) return s;
                try
                {
                    // своя выкройка размерной ступени, иначе общая
                    if (size != null) s = Shape.TryGet(api, new AssetLocation("talbemex", "shapes/garb/tabard/fseraph/" + size + "/" + piece + ".json"));
                    // When no sized shape exists, the recursive call loads and caches the general
                    // one; the lock is re-entrant, so re-entering it on the same thread is
                    // allowed.
                    if (s == null) s = size != null ? Part(piece) : Shape.TryGet(api, new AssetLocation("talbemex", "shapes/garb/tabard/" + piece + ".json"));
                }
                catch (Exception e) { api.Logger.Warning("[talbemex] деталь {0}: {1}", piece, e.Message); }
                parts[k] = s; // и провал кэшируем — не перепарсиваем JSON каждый раз
                return s;
            }
        }

        // Размерный класс женской модели (fseraph: s/m/l) — по шейпу сущности,
        // а если там его нет, по строкам её WatchedAttributes (корень и один
        // уровень вложенности); null — не fseraph
        public static string FemaleSize(Entity e)
        {
            if (e == null) return null;
            // The shape path is checked first; the watched-attribute scan runs only when the path
            // names no size.
            string s = SizeOfShapeCode(e.Properties?.Client?.Shape?.Base?.ToString());
            if (s != null) return s;
            return SizeInTree(e.WatchedAttributes, 1);
        }
        /// <summary>
        /// Case-insensitive: a path with "fseraph_s" gives "s", one with "fseraph_l" gives "l", any
        /// other fseraph path gives "m", and anything else gives null.
        /// </summary>
        internal static string SizeOfShapeCode(string s) { return s != null && s.Contains("fseraph", StringComparison.OrdinalIgnoreCase) ? (s = s.ToLowerInvariant()).Contains("fseraph_s") ? "s" : s.Contains("fseraph_l") ? "l" : "m" : null; }
        /// <summary>
        /// depth 1 scans the root and the trees directly under it; the first matching string in
        /// enumeration order wins.
        /// </summary>
        internal static string SizeInTree(ITreeAttribute t, int depth)
        {
            if (t == null) return null;
            foreach (KeyValuePair<string, IAttribute> kv in t)
                if (kv.Value is StringAttribute sa) { string m = SizeOfShapeCode(sa.value); if (m != null) return m; }
                else if (depth > 0 && kv.Value is ITreeAttribute sub) { string m = SizeInTree(sub, depth - 1); if (m != null) return m; }
            return null;
        }


        // Собранный шейп табарда: детали под уникальными именами текстур (код детали) —
        // тесселяторный Textures[код] переопределяет текстуру и у элемента, и сетки
        public Shape Assemble(GarbDesign d, Func<string, AssetLocation> texLoc, out List<string> pieces, string femaleSize = null)
        {
            // женская модель: свои шейпы размерных ступеней (tabard/fseraph/s|m|l)
            pieces = d.Pieces();
            List<ShapeElement> all = new List<ShapeElement>();
            // The 32×32 defaults remain only if no piece shape loads.
            Shape r = new Shape { Textures = new Dictionary<string, AssetLocation>(), TextureSizes = new Dictionary<string, int[]>(), TextureWidth = 32, TextureHeight = 32 };
            foreach (string piece in pieces)
            {
                Shape part = Part(piece, femaleSize);
                // A missing piece shape is skipped, so the tabard is built from the pieces that
                // exist.
                if (part == null) continue;
                string code = CodeOf(piece, d);
                ShapeElement[] cl = part.CloneElements();
                // Faces whose texture is the piece name are pointed at the design-hashed code;
                // other texture names pass through unchanged.
                foreach (ShapeElement el in cl) el.WalkRecursive(e =>
                {
                    ShapeElementFace[] fs = e.FacesResolved;
                    if (fs != null) for (int k = 0; k < fs.Length; k++) { var f = fs[k]; if (f != null) fs[k] = new ShapeElementFace { Texture = f.Texture == piece ? code : f.Texture, Uv = f.Uv, Rotation = f.Rotation, Glow = f.Glow, Enabled = f.Enabled, ReflectiveMode = f.ReflectiveMode, WindMode = f.WindMode, WindData = f.WindData }; }
                });
                all.AddRange(cl);
                // The caller picks the location; MeshFor maps each piece to its ComposedLoc.
                r.Textures[code] = texLoc(piece);
                int[] sz;
                // Size comes from the piece's own entry in TextureSizes, else from the part's
                // overall width and height.
                r.TextureSizes[code] = part.TextureSizes != null && part.TextureSizes.TryGetValue(piece, out sz) ? sz : new[] { part.TextureWidth, part.TextureHeight };
                // The shape's overall size ends up as that of the last piece loaded.
                r.TextureWidth = r.TextureSizes[code][0];
                r.TextureHeight = r.TextureSizes[code][1];
            }
            r.Elements = all.ToArray();
            return r;
        }

        // ---------------------------------------------------------------
        // Раскраска: зерно деталей + составные текстуры + сетка
        // ---------------------------------------------------------------

        // Зерно деталей — те же файлы, что шейп использует как текстуру детали, но
        // целиком: составная текстура тайлится по пикселям выкройки
        readonly Dictionary<string, ValueTuple<int[], int, int>> grains = new Dictionary<string, ValueTuple<int[], int, int>>();
        // ---------------------------------------------------------------
        // Сетки предметов: каждый код и дизайн свои
        // ---------------------------------------------------------------

        readonly Dictionary<string, MultiTextureMeshRef> meshes = new Dictionary<string, MultiTextureMeshRef>();
        /// <summary>
        /// One lock guards the part, grain and field-image caches, along with the painter's lazy
        /// creation.
        /// </summary>
        readonly object partLock = new object();

        ValueTuple<int[], int, int> Grain(ICoreClientAPI capi, string piece)
        {
            lock (partLock)
            {
                ValueTuple<int[], int, int> g;
                if (grains.TryGetValue(piece, out g)) return g;
                // The grain is the piece's whole texture file, read as a bitmap.
                BitmapRef bm = capi.Assets.TryGet(new AssetLocation("talbemex", "textures/garb/tabard/" + piece + ".png"), true)?.ToBitmap(capi);
                g = bm == null ? new ValueTuple<int[], int, int>(null, 0, 0) : new ValueTuple<int[], int, int>(bm.Pixels, bm.Width, bm.Height);
                bm?.Dispose();
                grains[piece] = g;
                return g;
            }
        }

        // Составная текстура детали по локейшну (атлас и сетка сходятся на одном
        // локейшне): зерно детали, раскрашенное по карте, с гербами спереди и
        // сзади; в атлас вставляется один раз, мипы — в очередь
        public TextureAtlasPosition EnsureComposed(ICoreClientAPI capi, ITextureAtlasAPI atlas, string piece, GarbDesign d)
        {
            AssetLocation loc = ComposedLoc(piece, d);
            bool fresh = false;
            TextureAtlasPosition pos;
            int tid;
            // The factory runs only when loc is not yet in the atlas; fresh records that it ran.
            atlas.GetOrInsertTexture(loc, out tid, out pos, () =>
            {
                fresh = true;
                ValueTuple<int[], int, int> g = Grain(capi, piece);
                if (g.Item1 == null)
                {
                    // A missing grain yields a 1×1 all-zero bitmap, so the atlas still gets an
                    // entry.
                    return new BakedBitmap { Width = 1, Height = 1, TexturePixels = new int[1] };
                }
                int[] px;
                // Both field images use the design's "len", so the heraldry scale follows the cut.
                if (Maps != null && Maps.pieces.ContainsKey(piece))
                    px = GarbComposer.Compose(Maps, piece, d, g.Item1, g.Item2, g.Item3,
                        FieldImg(capi, d.Front, d["len"]), FieldImg(capi, d.BackDrawn, d["len"]),
                        // цвет рисунка спереди — дополнительным тоном раскраски
                        d.Front != null ? BannerComposer.Rgb(d.Front.DrawColor(0)) : null);
                else px = g.Item1; // нет карты или детали в ней — зерно как есть
                // зерно из кэша копируем, чтобы SnapAlpha его не испортил
                return new BakedBitmap { Width = g.Item2, Height = g.Item3, TexturePixels = BannerComposer.SnapAlpha(px == g.Item1 ? (int[])px.Clone() : px) };
            }, 0f);
            // Mipmaps are queued only for a new insertion, never for a cache hit.
            if (fresh) BannerComposer.QueueMips(capi, atlas, pos);
            return pos;
        }

        // Рисунок герба для табарда: поле на размере «m» (короткий крой) или «l»,
        // фигуры отдельно — на размере, где есть их раскладка
        readonly Dictionary<string, GarbComposer.FieldImage> fieldImgs = new Dictionary<string, GarbComposer.FieldImage>();

        /// <summary>
        /// Only "short" maps to "m"; every other value, null included, gives "l".
        /// </summary>
        public static string FieldSize(string len)
        {
            return len == "short" ? "m" : "l";
        }

        public GarbComposer.FieldImage? FieldImg(ICoreClientAPI capi, BannerDesign bd, string len)
        {
            // Null without a design or before banner formats are loaded; the composer then
            // receives no heraldry for that side.
            if (bd == null || LHBannersSystem.Formats == null) return null;
            string size = FieldSize(len);
            lock (partLock)
            {
                // Keyed by size and the design's TexKey, so front and back with equal designs
                // share one image.
                string key = size + "/" + bd.TexKey;
                GarbComposer.FieldImage img;
                if (fieldImgs.TryGetValue(key, out img)) return img;
                if (painter == null) painter = MakePainter(capi);
                try { img = PaintField(painter, bd, len); }
                catch (Exception e)
                {
                    capi.Logger.Warning("[talbemex] герб на табарде не нарисовался: {0}", e.Message);
                    // Failures are not cached, so painting is retried on the next call.
                    return null;
                }
                fieldImgs[key] = img;
                return img;
            }
        }

        /// <summary>
        /// Builds the field at the cut's size with charge layers 2 and 5 blanked. If either layer
        /// is present, the charges are painted separately at a size that supports their
        /// arrangement, then cropped.
        /// </summary>
        public static GarbComposer.FieldImage PaintField(BannerPainter painter, BannerDesign bd, string len)
        {
            string size = FieldSize(len);
            SizeDef sd = BannerComposer.Size(size);
            // поле: прямой крой, без слоёв фигур (2 и 5)
            BannerDesign field = bd.Clone();
            // Pattern slot 0 is forced to "straight" in both the field and the charge renders.
            field.Pattern[0] = "straight";
            field.Pattern[2] = "none";
            field.Pattern[5] = "none";
            // The cloth dimensions are multiplied by 4 before they are stored.
            GarbComposer.FieldImage img = new GarbComposer.FieldImage { Px = painter.Compose(field, size, sd), W = sd.TexW, H = sd.TexH, ClothW = sd.ClothW * 4, ClothH = sd.ClothH * 4 };
            if (!bd.HasLayer(2) && !bd.HasLayer(5)) return img;

            // фигуры: разница рисунка с ними и без них
            string csize = BannerComposer.Size("s").Has(bd.Arrangement) ? "s" : "h";
            SizeDef cd = BannerComposer.Size(csize);
            BannerDesign full = bd.Clone();
            full.Pattern[0] = "straight";
            BannerDesign bare = full.Clone();
            bare.Pattern[2] = "none";
            bare.Pattern[5] = "none";
            int[] withCharges = painter.Compose(full, csize, cd);
            int[] withoutCharges = painter.Compose(bare, csize, cd);
            int[] charges = new int[withCharges.Length];
            // A pixel counts as a charge only where the renders with and without layers 2 and 5
            // differ; every other pixel becomes 0.
            for (int i = 0; i < withCharges.Length; i++) charges[i] = withCharges[i] != withoutCharges[i] ? withCharges[i] : 0;
            img.Charges = charges;
            img.CW = cd.TexW;
            img.CClothW = cd.ClothW * 4;
            img.CClothH = cd.ClothH * 4;

            // рамка фигур в пределах полотнища, с запасом в пиксель
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            for (int i = 0; i < charges.Length; i++)
            {
                if (charges[i] == 0) continue;
                int x = i % cd.TexW;
                int y = i / cd.TexW;
                // Rows at or below the cloth height are ignored, so pixels outside the cloth never
                // widen the box.
                if (y >= img.CClothH) continue;
                x0 = Math.Min(x0, x);
                y0 = Math.Min(y0, y);
                x1 = Math.Max(x1, x);
                y1 = Math.Max(y1, y);
            }
            // If no pixel differs, Charges is cleared and only the field is used.
            if (x1 < 0) { img.Charges = null; return img; }
            // The box grows by one pixel on each side, clamped to the cloth; charge pixels
            // spanning x 3..10 give CX0 2 and CBoxW 10.
            x0 = Math.Max(0, x0 - 1);
            y0 = Math.Max(0, y0 - 1);
            x1 = Math.Min(img.CClothW - 1, x1 + 1);
            y1 = Math.Min(img.CClothH - 1, y1 + 1);
            img.CX0 = x0;
            img.CY0 = y0;
            img.CBoxW = x1 - x0 + 1;
            img.CBoxH = y1 - y0 + 1;
            return img;
        }

        static BannerPainter MakePainter(ICoreClientAPI capi)
        {
            // The loader returns a mask's pixels and size, or null when the asset is missing.
            BannerPainter p = new BannerPainter(path =>
            {
                // у /cloth своей маски нет
                if (path.EndsWith("/cloth")) return null;
                IAsset a = capi.Assets.TryGet(BannerComposer.MaskLocation(path), true);
                if (a == null) return null;
                BitmapRef bm = a.ToBitmap(capi);
                // The tuple is built before finally disposes the bitmap.
                try { return (bm.Pixels, bm.Width, bm.Height); } finally { bm.Dispose(); }
            })
            { Rgb = BannerComposer.Rgb, IsMetal = c => LHBannersSystem.Colors?.Metals?.Contains(c) ?? false };
            // порядок кадров — из форматов знамён, если он там задан
            if (LHBannersSystem.Formats?.FrameOrder?.Count > 0) p.FrameOrder = LHBannersSystem.Formats.FrameOrder;
            return p;
        }

        // ---------------------------------------------------------------
        // Сетка предмета: табард на шейпе носителя, кэш по коду и дизайну
        // ---------------------------------------------------------------

        public MultiTextureMeshRef MeshFor(ICoreClientAPI capi, Item item, ItemStack stack)
        {
            GarbDesign d = GarbDesign.FromStack(stack);
            // Equal designs on the same item code reuse one uploaded mesh.
            string mkey = (string)item.Code + "|" + d.Key;
            MultiTextureMeshRef hit;
            if (meshes.TryGetValue(mkey, out hit)) return hit;
            try
            {
                // шейп носителя (по умолчанию игрок) — к его костям крепится табард
                EntityProperties player = capi.World.GetEntityType(new AssetLocation(item.Attributes?["wearerEntityCode"].AsString() ?? "player"));
                Shape ps = player?.Client?.LoadedShape;
                // A shape that is not loaded yet returns null without caching, so a later call
                // retries.
                if (ps == null) return null;
                // Elements and animations are cloned so the merge leaves the loaded wearer shape
                // unchanged; joints and animation lookups are shared.
                Shape working = new Shape
                {
                    Elements = ps.CloneElements(),
                    Animations = ps.CloneAnimations(),
                    AnimationsByCrc32 = ps.AnimationsByCrc32,
                    JointsById = ps.JointsById,
                    TextureWidth = ps.TextureWidth, TextureHeight = ps.TextureHeight,
                    Textures = null,
                };
                // No femaleSize is passed, so item meshes always use the general piece shapes.
                Shape garb = Assemble(d, piece => ComposedLoc(piece, d), out _);
                // Merges the tabard elements into the cloned wearer shape; the empty callback
                // drops the merge's per-element callbacks.
                working.StepParentShape(garb, "lhgarb tabard", player.Client.Shape.Base.ToShortString(), capi.Logger, (c, l2) => { });
                // GarbItemTextureSource resolves the tabard's texture codes during tesselation.
                capi.Tesselator.TesselateShapeWithJointIds("entity", working, out MeshData mesh,
                    new GarbItemTextureSource(capi, this, item, d), new Vec3f(), null, null);
                return meshes[mkey] = capi.Render.UploadMultiTextureMesh(mesh);
            }
            catch (Exception e) { capi.Logger.Warning("[talbemex] сетка табарда не собралась: {0}", e.Message); return meshes[mkey] = null; }
        }

        /// <summary>
        /// Frees every uploaded mesh and empties the cache, so later MeshFor calls rebuild.
        /// </summary>
        public void DisposeMeshes(ICoreClientAPI capi)
        {
            foreach (MultiTextureMeshRef m in meshes.Values) m?.Dispose();
            meshes.Clear();
        }

        /// <summary>
        /// Dispose releases the uploaded meshes too; the other caches hold no GPU data.
        /// </summary>
        public override void Dispose()
        {
            foreach (MultiTextureMeshRef m in meshes.Values) m?.Dispose();
            meshes.Clear();
        }
    }
}

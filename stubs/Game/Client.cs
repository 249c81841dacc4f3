// Stand-in for the game's client side (Vintagestory.API.Client), drawn plainly: atlases keep the
// bitmaps they are given, the tesselator records each enabled face and its resolved texture.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface IClientPlayer : IPlayer { }

public interface ICoreClientAPI : ICoreAPI
{
    long ElapsedMilliseconds { get; }
    InputApi Input { get; }
    ITextureAtlasAPI EntityTextureAtlas { get; }
    ITextureAtlasAPI ItemTextureAtlas { get; }
    Tesselator Tesselator { get; }
    RenderApi Render { get; }
}

public class BakedBitmap { public int Width, Height; public int[] TexturePixels; }
public class BitmapRef : IDisposable
{
    public int[] Pixels;
    public int Width, Height;
    public void Dispose() { }
}
public class TextureAtlasPosition { public AssetLocation Loc; }

public interface ITextureAtlasAPI
{
    Size2i Size { get; }
    TextureAtlasPosition UnknownTexturePosition { get; }
    bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<BakedBitmap> onCreate = null, float alphaTest = 0);
}

// Runs the factory once per location and keeps its bitmap; true when it was new.
public class TextureAtlas : ITextureAtlasAPI
{
    public readonly Dictionary<AssetLocation, (TextureAtlasPosition pos, BakedBitmap bmp)> Textures = new();
    public Size2i Size { get; } = new() { Width = 4096, Height = 4096 };
    public TextureAtlasPosition UnknownTexturePosition { get; } = new() { Loc = new AssetLocation("unknown") };
    public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<BakedBitmap> onCreate = null, float alphaTest = 0)
    {
        bool fresh = !Textures.ContainsKey(path);
        if (fresh) Textures[path] = (new TextureAtlasPosition { Loc = path }, onCreate?.Invoke());
        texPos = Textures[path].pos;
        // Here every texture gets sub id 0 and a position that carries only its location. The
        // game's atlas packs each new bitmap and gives it its own sub id and UV position.
        textureSubId = 0;
        return fresh;
    }
}

public interface ITexPositionSource
{
    Size2i AtlasSize { get; }
    TextureAtlasPosition this[string textureCode] { get; }
}

// Resolves an item's own textures from their PNG files into the item atlas.
class ItemTextureSource : ITexPositionSource
{
    readonly ICoreClientAPI capi;
    readonly Item item;
    public ItemTextureSource(ICoreClientAPI capi, Item item) { this.capi = capi; this.item = item; }
    public Size2i AtlasSize => capi.ItemTextureAtlas.Size;
    public TextureAtlasPosition this[string code]
    {
        get
        {
            if (!item.Textures.TryGetValue(code, out var tex)) return null;
            var loc = new AssetLocation(tex.Base.Domain, "textures/" + tex.Base.Path + ".png");
            capi.ItemTextureAtlas.GetOrInsertTexture(loc, out _, out var pos, () =>
            {
                var bm = capi.Assets.TryGet(loc)?.ToBitmap(capi);
                return bm == null ? null : new BakedBitmap { Width = bm.Width, Height = bm.Height, TexturePixels = bm.Pixels };
            });
            return pos;
        }
    }
}

public class MeshData { public readonly List<(string element, string texture, TextureAtlasPosition pos)> Faces = new(); }
public class MultiTextureMeshRef : IDisposable
{
    public readonly MeshData Mesh;
    public bool Disposed;
    public MultiTextureMeshRef(MeshData mesh) { Mesh = mesh; }
    public void Dispose() => Disposed = true;
}

public enum EnumItemRenderTarget { HandFp, Gui }
public class ItemRenderInfo { public MultiTextureMeshRef ModelRef; public bool CullFaces = true; }

public class Tesselator
{
    readonly ICoreClientAPI capi;
    public Tesselator(ICoreClientAPI capi) { this.capi = capi; }
    public ITexPositionSource GetTextureSource(Item item) => new ItemTextureSource(capi, item);
    /// <summary>
    /// The rotation, quantityElements and selectiveElements arguments are ignored here, and every
    /// element is walked. Given selectiveElements, the game tesselates only those elements.
    /// </summary>
    public void TesselateShapeWithJointIds(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg, int? quantityElements = null, string[] selectiveElements = null)
    {
        var mesh = new MeshData();
        foreach (var root in shapeBase.Elements) root.WalkRecursive(e =>
        {
            foreach (var f in e.FacesResolved)
                if (f != null && f.Enabled) mesh.Faces.Add((e.Name, f.Texture, texSource[f.Texture]));
        });
        modeldata = mesh;
    }
}

/// <summary>
/// Nothing is uploaded in this stub: the reference only wraps the recorded faces, whereas the game
/// sends mesh data to the graphics card.
/// </summary>
public class RenderApi { public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new(data); }

public enum GlKeys { U }
public enum HotkeyType { CharacterControls }
public class KeyCombination { public GlKeys KeyCode; }

public class InputApi
{
    public readonly Dictionary<string, (GlKeys key, Func<KeyCombination, bool> handler)> HotKeys = new();
    public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type) => HotKeys[hotkeyCode] = (key, null);
    public void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler) => HotKeys[hotkeyCode] = (HotKeys[hotkeyCode].key, handler);
}

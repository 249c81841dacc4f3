// Stand-in for the game's shapes (Vintagestory.API.Common): a JSON shape of nested elements with
// faces by direction, deep element clones, and hanging one shape's elements on another's.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Common;

public class ShapeElementFace
{
    public string Texture;
    public float[] Uv;
    public float Rotation;
    public int Glow;
    public bool Enabled = true;
    public int ReflectiveMode;
    public sbyte[] WindMode, WindData;
}

public class ShapeElement
{
    public static readonly string[] Directions = { "north", "east", "south", "west", "up", "down" };
    public string Name, StepParentName;
    public double[] From, To;
    public ShapeElementFace[] FacesResolved = new ShapeElementFace[6];
    public ShapeElement[] Children = Array.Empty<ShapeElement>();

    public ShapeElement Clone()
    {
        var c = (ShapeElement)MemberwiseClone();
        c.FacesResolved = (ShapeElementFace[])FacesResolved.Clone();
        c.Children = Children.Select(ch => ch.Clone()).ToArray();
        return c;
    }

    public void WalkRecursive(Action<ShapeElement> onElement)
    {
        onElement(this);
        foreach (var ch in Children) ch.WalkRecursive(onElement);
    }

    internal static ShapeElement Parse(JObject j)
    {
        var e = new ShapeElement
        {
            Name = (string)j["name"], StepParentName = (string)j["stepParentName"],
            From = j["from"]?.ToObject<double[]>(), To = j["to"]?.ToObject<double[]>(),
            Children = (j["children"] as JArray)?.Select(c => Parse((JObject)c)).ToArray() ?? Array.Empty<ShapeElement>()
        };
        for (int i = 0; i < 6; i++)
            if (j["faces"]?[Directions[i]] is JObject f)
                e.FacesResolved[i] = new ShapeElementFace { Texture = ((string)f["texture"])?.TrimStart('#'), Uv = f["uv"]?.ToObject<float[]>(), Enabled = (bool?)f["enabled"] ?? true };
        return e;
    }
}

/// <summary>
/// This stub's Animation holds no code or keyframes, so cloning it copies nothing of use; the
/// game's Animation carries its keyframes.
/// </summary>
public class Animation { public Animation Clone() => (Animation)MemberwiseClone(); }
public class AnimationJoint { }

public class Shape
{
    public ShapeElement[] Elements = Array.Empty<ShapeElement>();
    public Animation[] Animations = Array.Empty<Animation>();
    public Dictionary<uint, Animation> AnimationsByCrc32 = new();
    public Dictionary<int, AnimationJoint> JointsById = new();
    public Dictionary<string, AssetLocation> Textures;
    public Dictionary<string, int[]> TextureSizes = new();
    public int TextureWidth = 16, TextureHeight = 16;

    public static Shape TryGet(ICoreAPI api, AssetLocation loc)
    {
        var j = api.Assets.TryGet(loc)?.ToObject<JObject>();
        if (j == null) return null;
        return new Shape
        {
            Elements = (j["elements"] as JArray)?.Select(e => ShapeElement.Parse((JObject)e)).ToArray() ?? Array.Empty<ShapeElement>(),
            Textures = (j["textures"] as JObject)?.Properties().ToDictionary(p => p.Name, p => new AssetLocation((string)p.Value)) ?? new(),
            TextureSizes = j["textureSizes"]?.ToObject<Dictionary<string, int[]>>() ?? new(),
            TextureWidth = (int?)j["textureWidth"] ?? 16,
            TextureHeight = (int?)j["textureHeight"] ?? 16
        };
    }

    public ShapeElement[] CloneElements() => Elements.Select(e => e.Clone()).ToArray();
    public Animation[] CloneAnimations() => Animations.Select(a => a.Clone()).ToArray();

    // Hangs each of the child's elements under this shape's element named by its stepParentName and
    // adds the child's textures; false when a parent is missing.
    public bool StepParentShape(Shape childShape, string texturesSource, string parentSource, Logger logger, Action<string, AssetLocation> onTexture)
    {
        bool ok = true;
        // Only elements are hung here and the child's animations are left out, unlike the game,
        // whose StepParentShape also adds the child's keyframes to this shape's animations of the
        // same code.
        foreach (var el in childShape.Elements)
        {
            ShapeElement parent = null;
            foreach (var root in Elements) root.WalkRecursive(e => { if (e.Name == el.StepParentName) parent ??= e; });
            if (parent == null) { logger.Warning("{0}: no element {1} in {2}", texturesSource, el.StepParentName, parentSource); ok = false; continue; }
            parent.Children = parent.Children.Append(el).ToArray();
        }
        Textures ??= new();
        foreach (var (code, loc) in childShape.Textures ?? new())
        {
            if (Textures.TryAdd(code, loc)) onTexture?.Invoke(code, loc);
            if (childShape.TextureSizes.TryGetValue(code, out var sz)) TextureSizes[code] = sz;
        }
        return ok;
    }
}

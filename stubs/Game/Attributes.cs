// Stand-in for the game's attribute trees (Vintagestory.API.Datastructures): typed values, a deep
// Clone and a binary form that round-trips and throws on malformed bytes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// This stub's interface has only Clone; the game's IAttribute also writes and reads its own bytes
/// and gives its value.
/// </summary>
public interface IAttribute { IAttribute Clone(); }

/// <summary>
/// Only string, bool, float and int scalars exist in this stub, besides trees; the game also has
/// long, double, array and itemstack attributes, among others.
/// </summary>
public abstract class ScalarAttribute<T> : IAttribute
{
    public T value;
    public IAttribute Clone() => (IAttribute)MemberwiseClone();
}
public class StringAttribute : ScalarAttribute<string> { public StringAttribute(string v) { value = v; } }
public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute(bool v) { value = v; } }
public class FloatAttribute : ScalarAttribute<float> { public FloatAttribute(float v) { value = v; } }
public class IntAttribute : ScalarAttribute<int> { public IntAttribute(int v) { value = v; } }

/// <summary>
/// Only string, bool and float accessors exist here; the game's ITreeAttribute also has typed
/// getters and setters for ints, longs, doubles, nested trees and itemstacks.
/// </summary>
public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
{
    IAttribute this[string key] { get; set; }
    int Count { get; }
    string GetString(string key, string def = null);
    bool GetBool(string key, bool def = false);
    float GetFloat(string key, float def = 0);
    void SetString(string key, string value);
    void SetBool(string key, bool value);
    void SetFloat(string key, float value);
    bool HasAttribute(string key);
    void RemoveAttribute(string key);
    new ITreeAttribute Clone();
}

public class TreeAttribute : ITreeAttribute
{
    readonly Dictionary<string, IAttribute> values = new();

    public IAttribute this[string key]
    {
        get => values.TryGetValue(key, out var v) ? v : null;
        set { if (value == null) values.Remove(key); else values[key] = value; }
    }
    public int Count => values.Count;
    public string GetString(string key, string def = null) => this[key] is StringAttribute s ? s.value : def;
    public bool GetBool(string key, bool def = false) => this[key] is BoolAttribute b ? b.value : def;
    public float GetFloat(string key, float def = 0) => this[key] switch { FloatAttribute f => f.value, IntAttribute i => i.value, _ => def };
    public void SetString(string key, string value) => values[key] = new StringAttribute(value);
    public void SetBool(string key, bool value) => values[key] = new BoolAttribute(value);
    public void SetFloat(string key, float value) => values[key] = new FloatAttribute(value);
    public bool HasAttribute(string key) => values.ContainsKey(key);
    public void RemoveAttribute(string key) => values.Remove(key);

    public ITreeAttribute Clone()
    {
        var t = new TreeAttribute();
        foreach (var (k, v) in values) t.values[k] = v.Clone();
        return t;
    }
    IAttribute IAttribute.Clone() => Clone();
    public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public byte[] ToBytes()
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) Write(w);
        return ms.ToArray();
    }

    void Write(BinaryWriter w)
    {
        w.Write(values.Count);
        foreach (var (k, v) in values)
        {
            w.Write(k);
            switch (v)
            {
                case StringAttribute s: w.Write((byte)1); w.Write(s.value ?? ""); break;
                case BoolAttribute b: w.Write((byte)2); w.Write(b.value); break;
                case FloatAttribute f: w.Write((byte)3); w.Write(f.value); break;
                case IntAttribute i: w.Write((byte)4); w.Write(i.value); break;
                case TreeAttribute t: w.Write((byte)5); t.Write(w); break;
            }
        }
    }

    // Throws on bytes that are cut short, carry an unknown type or run on past the tree.
    public static TreeAttribute CreateFromBytes(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        var t = Read(r);
        if (r.BaseStream.Position != data.Length) throw new InvalidDataException("trailing bytes");
        return t;
    }

    static TreeAttribute Read(BinaryReader r)
    {
        var t = new TreeAttribute();
        int n = r.ReadInt32();
        if (n < 0) throw new InvalidDataException("negative count");
        for (int i = 0; i < n; i++)
        {
            string k = r.ReadString();
            t.values[k] = r.ReadByte() switch
            {
                1 => new StringAttribute(r.ReadString()),
                2 => new BoolAttribute(r.ReadBoolean()),
                3 => new FloatAttribute(r.ReadSingle()),
                4 => new IntAttribute(r.ReadInt32()),
                5 => Read(r),
                var b => throw new InvalidDataException("attribute type " + b)
            };
        }
        return t;
    }
}

// A view on a Newtonsoft token; a missing key gives an object whose Exists is false.
public class JsonObject
{
    public JToken Token { get; }
    public JsonObject(JToken token) { Token = token; }
    public JsonObject this[string key] => new((Token as JObject)?[key]);
    public bool Exists => Token != null && Token.Type != JTokenType.Null;
    public string AsString(string def = null) => Exists ? (string)Token : def;
    public T[] AsArray<T>(T[] def = null) => Exists ? Token.ToObject<T[]>() : def;
}

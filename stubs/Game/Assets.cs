// Stand-in for the game's asset locations, asset manager, language table and logger
// (Vintagestory.API.Common, .Config): assets are read from the host's asset roots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StbImageSharp;
using Vintagestory.API.Client;

namespace Vintagestory.API.Common
{
    public class AssetLocation
    {
        public string Domain { get; }
        public string Path { get; }
        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }
        public AssetLocation(string domainAndPath)
        {
            int i = domainAndPath.IndexOf(':');
            Domain = i < 0 ? "game" : domainAndPath[..i];
            Path = i < 0 ? domainAndPath : domainAndPath[(i + 1)..];
        }
        public override string ToString() => Domain + ":" + Path;
        public string ToShortString() => Domain == "game" ? Path : ToString();
        public static implicit operator string(AssetLocation l) => l?.ToString();
        public override bool Equals(object o) => o is AssetLocation l && l.Domain == Domain && l.Path == Path;
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        T ToObject<T>();
        BitmapRef ToBitmap(ICoreClientAPI capi);
    }

    public class Asset : IAsset
    {
        public AssetLocation Location { get; init; }
        public byte[] Data { get; init; }
        public T ToObject<T>() => JsonConvert.DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(Data));
        public BitmapRef ToBitmap(ICoreClientAPI capi)
        {
            var img = ImageResult.FromMemory(Data, ColorComponents.RedGreenBlueAlpha);
            var px = new int[img.Width * img.Height];
            for (int i = 0; i < px.Length; i++)
                px[i] = img.Data[i * 4 + 3] << 24 | img.Data[i * 4] << 16 | img.Data[i * 4 + 1] << 8 | img.Data[i * 4 + 2];
            return new BitmapRef { Pixels = px, Width = img.Width, Height = img.Height };
        }
    }

    // Reads <root>/<domain>/<path> from the first root that has it.
    public class AssetManager
    {
        public readonly string[] Roots;
        public AssetManager(string[] roots) { Roots = roots; }
        /// <summary>
        /// In this stub loadAsset is ignored and the file's bytes are always read. In the game,
        /// passing false gives the asset without loading its data.
        /// </summary>
        public IAsset TryGet(AssetLocation loc, bool loadAsset = true)
        {
            string file = Roots.Select(r => System.IO.Path.Combine(r, loc.Domain, loc.Path)).FirstOrDefault(File.Exists);
            return file == null ? null : new Asset { Location = loc, Data = File.ReadAllBytes(file) };
        }
        // Every JSON file in <root>/<domain>/<folder>, with the domain it came from.
        public IEnumerable<(string domain, JObject json)> AllJson(string folder) =>
            from r in Roots where Directory.Exists(r)
            from d in Directory.GetDirectories(r).OrderBy(x => x)
            let f = System.IO.Path.Combine(d, folder) where Directory.Exists(f)
            from file in Directory.GetFiles(f, "*.json").OrderBy(x => x)
            select (System.IO.Path.GetFileName(d), JObject.Parse(File.ReadAllText(file)));
    }

    public class Logger
    {
        readonly string side;
        public readonly List<string> Logged = new();
        public Logger(string side) { this.side = side; }
        void Log(string level, string format, object[] args)
        {
            string line = $"[{side} {level}] {string.Format(format, args)}";
            Logged.Add(line);
            Console.WriteLine(line);
        }
        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
    }
}

namespace Vintagestory.API.Config
{
    // Keys are looked up as "domain:key" in each domain's lang/en.json.
    public static class Lang
    {
        static readonly Dictionary<string, string> texts = new();
        public static void Load(Vintagestory.API.Common.AssetManager assets)
        {
            foreach (var root in assets.Roots.Where(Directory.Exists))
                foreach (var dir in Directory.GetDirectories(root))
                {
                    string file = Path.Combine(dir, "lang", "en.json");
                    if (!File.Exists(file)) continue;
                    foreach (var (k, v) in JObject.Parse(File.ReadAllText(file)))
                        texts[Path.GetFileName(dir) + ":" + k] = (string)v;
                }
        }
        public static string Get(string key, params object[] args)
        {
            if (!key.Contains(':')) key = "game:" + key;
            return texts.TryGetValue(key, out var s) ? string.Format(s, args) : key;
        }
    }
}

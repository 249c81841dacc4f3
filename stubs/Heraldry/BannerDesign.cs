// Stand-in for the maker's heraldry mod (LHHeraldry): a banner design of six layers.
// Tree keys, under "lhbanner" in a stack's attributes (GarbSystem.HeraldryFromJson builds the same
// flat keys from a preset): "pattern0".."pattern5" (strings; "none" or missing is an empty layer),
// "color0".."color5" (colour names), "arrangement" (string, "single" or "three"), "mirror" (bool).
// Layer 0 is the cloth's cut, 1 a division, 3 and 4 ordinaries, 2 and 5 charges.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace LHHeraldry;

public class BannerDesign
{
    public const int Layers = 6;
    public string[] Pattern = Enumerable.Repeat("none", Layers).ToArray();
    public string[] Color = new string[Layers];
    public string Arrangement = "single";
    public bool Mirror;

    // An undyed layer draws in silver.
    public string DrawColor(int i) => Color[i] ?? "silver";
    public bool HasLayer(int i) => Pattern[i] != "none";

    public BannerDesign Clone() => new() { Pattern = (string[])Pattern.Clone(), Color = (string[])Color.Clone(), Arrangement = Arrangement, Mirror = Mirror };

    // The arms: every layer but the cloth's cut.
    public string Fingerprint => DrawColor(0) + "|" + string.Join("|", Enumerable.Range(1, Layers - 1).Select(i => HasLayer(i) ? Pattern[i] + ":" + DrawColor(i) : "-"))
        + "|" + Arrangement + (Mirror ? "|m" : "");
    public string TexKey => Pattern[0] + "|" + Fingerprint;
    public bool SameAs(BannerDesign other) => other != null && TexKey == other.TexKey;

    public void ToTree(ITreeAttribute t)
    {
        var b = new TreeAttribute();
        for (int i = 0; i < Layers; i++)
        {
            if (HasLayer(i)) b.SetString("pattern" + i, Pattern[i]);
            if (Color[i] != null) b.SetString("color" + i, Color[i]);
        }
        if (Arrangement != "single") b.SetString("arrangement", Arrangement);
        if (Mirror) b.SetBool("mirror", true);
        t["lhbanner"] = b;
    }

    public static BannerDesign FromTree(ITreeAttribute t)
    {
        var d = new BannerDesign();
        if (t?["lhbanner"] is not ITreeAttribute b) return d;
        for (int i = 0; i < Layers; i++)
        {
            d.Pattern[i] = b.GetString("pattern" + i, "none");
            d.Color[i] = b.GetString("color" + i);
        }
        d.Arrangement = b.GetString("arrangement", "single");
        d.Mirror = b.GetBool("mirror");
        return d;
    }

    public static BannerDesign FromStack(ItemStack stack) => FromTree(stack?.Attributes);
    public static bool HasDesign(ItemStack stack) => stack?.Attributes?["lhbanner"] is ITreeAttribute && !FromStack(stack).SameAs(new BannerDesign());

    public static string ColorName(string color) => Lang.Get("lhheraldry:color-" + color);

    // e.g. "red, per-pale blue, a cross gold"
    public string Blazon()
    {
        var parts = new List<string> { ColorName(DrawColor(0)) };
        for (int i = 1; i < Layers; i++)
            if (HasLayer(i)) parts.Add((i == 2 || i == 5 ? (Arrangement == "three" ? "three " : "a ") : "") + Pattern[i] + " " + ColorName(DrawColor(i)));
        return string.Join(", ", parts) + (Mirror ? " (reversed)" : "");
    }
}

public class ArmsRegistry
{
    public class Entry { public string Owner, Fingerprint; }
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ICoreAPI, ArmsRegistry> worlds = new();
    readonly Dictionary<string, string> owners = new();

    public static ArmsRegistry For(ICoreAPI api) => worlds.GetValue(api, _ => new ArmsRegistry());
    public void Record(BannerDesign d, string playerUid) => owners[d.Fingerprint] = playerUid;

    // The owner's entry when the arms are recorded for another player and the caller is no admin.
    public Entry Foreign(BannerDesign d, string playerUid, bool admin)
        => !admin && d != null && owners.TryGetValue(d.Fingerprint, out var uid) && uid != playerUid ? new Entry { Owner = uid, Fingerprint = d.Fingerprint } : null;
    public static Entry Foreign(Vintagestory.API.Client.ICoreClientAPI capi, BannerDesign d, IPlayer player)
        => For(capi).Foreign(d, player?.PlayerUID, IsAdmin(player));
    public static string DenyText(Entry e) => Lang.Get("lhheraldry:arms-foreign", e.Owner);
    public static bool IsAdmin(IPlayer player) => player?.HasPrivilege(Privilege.controlserver) == true;
}

public class SavedDesigns
{
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Vintagestory.API.Client.ICoreClientAPI, SavedDesigns> kept = new();
    public List<BannerDesign> List = new();
    public static SavedDesigns Load(Vintagestory.API.Client.ICoreClientAPI capi) => new() { List = new(kept.GetValue(capi, _ => new SavedDesigns()).List) };
    public void Store(Vintagestory.API.Client.ICoreClientAPI capi) => kept.AddOrUpdate(capi, this);
}

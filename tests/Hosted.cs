// Starts the stand-in host with the mod as the example does: the player stands at 0.5 1 0.5 with
// the gamemode privilege.
using System;
using System.IO;
using GameHost;
using Vintagestory.API.Common;
using Xunit;

// The text tables and the banner colours are static, as in the game, so hosts run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalbeMex.Tests;

public abstract class Hosted : IDisposable
{
    protected readonly Host host;
    protected static readonly string Root = FindRoot();

    protected Hosted()
    {
        host = new Host(typeof(Garb.GarbSystem).Assembly, Path.Combine(Root, "assets"), Path.Combine(Root, "stubs", "assets"));
        host.Start();
        host.Join(0.5, 1, 0.5, Privilege.gamemode);
    }

    static string FindRoot()
    {
        string d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "assets", "talbemex"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public void Dispose() => host.Dispose();
}

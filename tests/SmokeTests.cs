using Xunit;
namespace TalbeMex.Tests;
public class SmokeTests : Hosted
{
    [Fact] public void Starts() => Assert.NotNull(host.Server.WorldImpl.GetItem(new("talbemex:tabard")));
}

/*
 * Starting the loader must log eleven patch lines, report no missing or failed patch, and install
 * the botanist scheduler hook.
 */
using Xunit;

namespace SmartStorage.Tests;

public class StartTests
{
    [Fact]
    public void StartingTheModAppliesEveryHook()
    {
        Loader.Start();

        Assert.Equal(11, Loader.Log.Split('\n').Count(l => l.Contains("] Patched ")));
        Assert.DoesNotContain("not found", Loader.Log);
        Assert.DoesNotContain("Could not patch", Loader.Log);
        Assert.True(BotanistScheduler.HookInstalled);
    }
}

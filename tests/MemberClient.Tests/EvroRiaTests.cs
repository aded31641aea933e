using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Seltetix.MemberClient.Tests;

public sealed class EvroRiaTests
{
    static EvroRiaTests()
    {
        // The protected caches of this run go to a folder of their own, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    [Fact]
    public async Task RestoreWithoutACacheIsGuest()
    {
        using var client = new EvroRia(new SeltetixMemberOptions { ProductCode = "TEST_NO_CACHE" });

        var state = await client.RestoreAsync();

        Assert.Equal(SeltetixMemberTier.Guest, state.Tier);
        Assert.Equal("尚未登录星禾会员。", state.Message);
    }
}

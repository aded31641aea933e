/*
 * Runs the member client EvroRia end to end against the in-memory stub server. xUnit starts a
 * fresh server on a free local port before each test and disposes it after, so no account or
 * session outlives a test. The client's cache files do outlive tests, because all of them land in
 * one temporary folder set once per run. Each test therefore uses its own product code, and
 * CachePath computes where that code's cache file is expected, so tests can read, replace or check
 * it. A server restarted inside a test listens on a new port, so a client made before the restart
 * cannot reach it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Seltetix.MemberServer;
using Xunit;

namespace Seltetix.MemberClient.Tests;

public sealed class EvroRiaTests : IAsyncLifetime
{
    private const string SessionExpired = "登录状态已失效，请重新登录。";
    private WebApplication server = null!;

    /// <summary>
    /// A static constructor runs once, before the first test instance. On Linux, .NET resolves
    /// SpecialFolder.ApplicationData from XDG_CONFIG_HOME, so CachePath points into this folder.
    /// </summary>
    static EvroRiaTests()
    {
        // The protected caches of this run go to a folder of their own, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    /// <summary>
    /// After start, Urls holds the address actually bound, with no trailing slash. Test code at 338
    /// relies on that missing slash.
    /// </summary>
    private string BaseUrl => server.Urls.First();

    public async Task InitializeAsync()
    {
        server = await StartServerAsync();
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
    }

    [Fact]
    public void SetUpRefusesAnEmptyProductCodeAndBuildsPageUrlsFromBaseUrl()
    {
        Assert.Throws<ArgumentException>(() => new EvroRia(new SeltetixMemberOptions { ProductCode = " " }));

        var options = new SeltetixMemberOptions { BaseUrl = "http://localhost:5080/", ProductCode = "星禾 A" };
        // The product code is expected percent-encoded from its UTF-8 bytes, with the space as
        // %20, and the base URL's trailing slash must not be doubled.
        Assert.Equal("http://localhost:5080/?mode=register&product=%E6%98%9F%E7%A6%BE%20A", options.RegisterUrl);
        Assert.Equal("http://localhost:5080/?mode=login&product=%E6%98%9F%E7%A6%BE%20A", options.LoginUrl);
    }

    [Fact]
    public async Task RegisterSignsInAndATakenAccountIsRefused()
    {
        using var client = NewClient("TEST_REGISTER");

        var state = await client.RegisterAsync("alice", "secret", "爱丽丝", "alice@example.com");
        // This registers the same account again through the same client. The stub refuses it, and
        // the test expects a guest state carrying the server's code and message.
        var again = await client.RegisterAsync("alice", "other", "别人");

        Assert.Equal(SeltetixMemberTier.Registered, state.Tier);
        // "locked" is the access state the stub's entitlement endpoint always reports.
        Assert.Equal(("alice", "爱丽丝", "locked"), (state.Account, state.Nickname, state.AccessState));
        Assert.Equal(SeltetixMemberTier.Guest, again.Tier);
        Assert.Equal(("ACCOUNT_EXISTS", "该账号已被注册。"), (again.Code, again.Message));
    }

    [Fact]
    public async Task LoginSignsInAndAWrongPasswordIsRefused()
    {
        using var client = NewClient("TEST_LOGIN");
        await client.RegisterAsync("bob", "secret", "鲍勃");

        var wrong = await client.LoginAsync("bob", "nope");
        var state = await client.LoginAsync("bob", "secret");

        Assert.Equal(SeltetixMemberTier.Guest, wrong.Tier);
        Assert.Equal(("INVALID_CREDENTIALS", "账号或密码错误。"), (wrong.Code, wrong.Message));
        Assert.Equal(SeltetixMemberTier.Registered, state.Tier);
        Assert.Equal(("bob", "鲍勃"), (state.Account, state.Nickname));
    }

    [Fact]
    public async Task RestoreWithoutAReadableCacheIsGuest()
    {
        using var client = NewClient("TEST_NO_CACHE");
        Assert.Equal("尚未登录星禾会员。", (await client.RestoreAsync()).Message);

        // No client has written a cache for this product code yet, so its folder may not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath("TEST_NO_CACHE"))!);
        // The file holds only Base64 of plain JSON with a token, not what the client writes.
        // Restore is expected to treat it as no login.
        File.WriteAllText(CachePath("TEST_NO_CACHE"), Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"PassportToken\":\"x\"}")));
        var damaged = await client.RestoreAsync();

        Assert.Equal(SeltetixMemberTier.Guest, damaged.Tier);
        Assert.Equal("尚未登录星禾会员。", damaged.Message);
    }

    [Fact]
    public async Task RestoreRechecksTheCacheOnlineShowsItOfflineAndForgetsAnUnknownSession()
    {
        // Registering writes the cache, and the using block disposes the first client before later
        // ones read that product's cache.
        using (var first = NewClient("TEST_RESTORE"))
        {
            await first.RegisterAsync("carol", "secret", "卡罗尔");
        }

        using var second = NewClient("TEST_RESTORE");
        var online = await second.RestoreAsync();
        // With the server stopped, the next restore cannot reach it. The cached member is then
        // expected offline, still registered but not entitled.
        await server.DisposeAsync();
        var offline = await second.RestoreAsync();
        // The new server has an empty session table and a new port. The second client still
        // targets the old port, hence a third client. Its cached token is unknown to the new
        // server, so the reply is SESSION_EXPIRED and the cache file is expected to be deleted.
        server = await StartServerAsync();
        using var third = NewClient("TEST_RESTORE");
        var forgotten = await third.RestoreAsync();

        Assert.Equal((SeltetixMemberTier.Registered, false, "carol"), (online.Tier, online.IsOffline, online.Account));
        Assert.Equal((SeltetixMemberTier.Registered, true, "carol"), (offline.Tier, offline.IsOffline, offline.Account));
        Assert.Equal("OFFLINE_NOT_ENTITLED", offline.Code);
        Assert.False(offline.IsEntitled);
        Assert.Equal((SeltetixMemberTier.Guest, SessionExpired), (forgotten.Tier, forgotten.Message));
        Assert.False(File.Exists(CachePath("TEST_RESTORE")));
    }

    [Fact]
    public async Task RefreshNeedsALoginAndReadsTheEntitlement()
    {
        using var client = NewClient("TEST_REFRESH");
        // This refresh runs before any login, so no session exists yet.
        var guest = await client.RefreshEntitlementAsync();
        await client.RegisterAsync("dave", "secret", "戴夫");

        var state = await client.RefreshEntitlementAsync();

        Assert.Equal((SeltetixMemberTier.Guest, "请先登录星禾会员。"), (guest.Tier, guest.Message));
        Assert.Equal((SeltetixMemberTier.Registered, "dave", "locked"), (state.Tier, state.Account, state.AccessState));
    }

    [Fact]
    public async Task AvatarUploadKeepsTheNicknameAndAnAbsoluteUrlUnderBaseUrl()
    {
        // Four bytes are enough, because the stub stores whatever is uploaded and names it from
        // the escaped account plus the lower-cased extension. Here that gives erin.png.
        var image = Path.Combine(Directory.CreateTempSubdirectory().FullName, "me.png");
        File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        using var client = NewClient("TEST_AVATAR");
        var guest = await client.UpdateAvatarAsync(image);
        await client.RegisterAsync("erin", "secret", "艾琳");

        var state = await client.UpdateAvatarAsync(image);
        var refreshed = await client.RefreshEntitlementAsync();

        Assert.Equal(SeltetixMemberTier.Guest, guest.Tier);
        // The stub answers with a path relative to the site root, and the client is expected to
        // join it to BaseUrl.
        Assert.Equal(("艾琳", BaseUrl + "/uploads/avatars/erin.png"), (state.Nickname, state.AvatarUrl));
        // The stub keeps the URL on the member, so a later entitlement read must return the same
        // one.
        Assert.Equal(state.AvatarUrl, refreshed.AvatarUrl);
    }

    [Fact]
    public async Task LogoutRevokesTheSessionAtTheServerAndDeletesTheCache()
    {
        using var client = NewClient("TEST_LOGOUT");
        await client.RegisterAsync("frank", "secret", "弗兰克");
        // Saves the cache as written at registration, so it can be replayed after logout.
        var saved = File.ReadAllBytes(CachePath("TEST_LOGOUT"));

        await client.LogoutAsync();
        var restored = await client.RestoreAsync();
        // Putting the old cache back makes restore send the logged-out token. SESSION_EXPIRED then
        // shows that logout revoked the session at the server, not only deleted the file.
        File.WriteAllBytes(CachePath("TEST_LOGOUT"), saved);
        var revoked = await client.RestoreAsync();

        Assert.Equal((SeltetixMemberTier.Guest, "尚未登录星禾会员。"), (restored.Tier, restored.Message));
        Assert.Equal((SeltetixMemberTier.Guest, SessionExpired), (revoked.Tier, revoked.Message));
    }

    [Fact]
    public async Task PaidModulesStayLockedForAnUnpaidMember()
    {
        using var client = NewClient("TEST_MODULE");

        var state = await client.RegisterAsync("grace", "secret", "格蕾丝");

        // The stub never entitles anyone, so even a logged-in member finds paid modules locked.
        Assert.True(state.IsLoggedIn);
        Assert.False(state.IsEntitled);
        Assert.False(state.CanUseModule("PRO_EXPORT"));
    }

    private static async Task<WebApplication> StartServerAsync()
    {
        // Port 0 lets the operating system pick a free port, so tests never clash over one.
        var app = SeltetixMemberServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return app;
    }

    private EvroRia NewClient(string productCode)
    {
        // BaseUrl is read at each call, so a client made after a restart targets the new port.
        return new EvroRia(new SeltetixMemberOptions { BaseUrl = BaseUrl, ProductCode = productCode, ProductName = "测试产品" });
    }

    private static string CachePath(string productCode)
    {
        // The file name is the lower-case hex SHA-256 of the UTF-8 product code, with a .dat file
        // under ApplicationData/Dortebex/MemberClient. For example, TEST_LOGOUT always maps to one
        // fixed file.
        var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productCode))).ToLowerInvariant();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dortebex", "MemberClient", fileName + ".dat");
    }
}

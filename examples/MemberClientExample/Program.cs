// How a product uses the member client:
// dotnet run --project examples/MemberClientExample -- <baseUrl> <command> [args]
using System;
using System.Threading.Tasks;
using Seltetix.MemberClient;

if (args.Length < 2)
{
    Console.WriteLine("用法：<baseUrl> register <account> <password> <nickname> | login <account> <password> | restore | refresh | avatar <imagePath> | logout");
    return 1;
}

// The base URL comes from the first argument and the product code is fixed. `using var` disposes
// the client when the top-level program returns, on either exit path.
using var client = new EvroRia(new SeltetixMemberOptions
{
    BaseUrl = args[0],
    ProductCode = "SELTETIX_EXAMPLE",
    ProductName = "星禾示例产品"
});

// Each known command yields a member state to print. An unrecognised command gives null, which the
// check below turns into exit code 1.
var state = args[1] switch
{
    "register" => await client.RegisterAsync(args[2], args[3], args[4]),
    "login" => await client.LoginAsync(args[2], args[3]),
    "restore" => await client.RestoreAsync(),
    "refresh" => await client.RefreshEntitlementAsync(),
    "avatar" => await client.UpdateAvatarAsync(args[2]),
    "logout" => await LogoutAsync(client),
    _ => null
};
if (state is null)
{
    Console.WriteLine($"未知命令：{args[1]}");
    return 1;
}

Console.WriteLine($"会员等级：{state.Tier}");
Console.WriteLine($"授权状态：{state.AccessState}");
Console.WriteLine($"离线：{state.IsOffline}");
Console.WriteLine($"账号：{state.Account}");
Console.WriteLine($"昵称：{state.Nickname}");
Console.WriteLine($"头像：{state.AvatarUrl}");
Console.WriteLine($"已开通：{state.IsEntitled}");
// With an unpaid member, the tests expect false here.
Console.WriteLine($"可用模块 PRO_EXPORT：{state.CanUseModule("PRO_EXPORT")}");
Console.WriteLine($"代码：{state.Code}");
Console.WriteLine($"消息：{state.Message}");
return 0;

// The awaited LogoutAsync yields no state, so a restore follows to have one to print. After
// logout, the tests expect that restore to report a guest.
static async Task<SeltetixMemberState> LogoutAsync(EvroRia client)
{
    await client.LogoutAsync();
    return await client.RestoreAsync();
}

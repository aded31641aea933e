// Stand-in for the Seltetix member server, a sign-in and licence service that can't be had here: not the real
// server. All state is in memory and is lost when it stops. The licence side always answers unpaid: no member is
// ever entitled, no product token is handed out, and verify always refuses.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace Seltetix.MemberServer;

public static class SeltetixMemberServer
{
    private const string SessionExpired = "登录状态已失效，请重新登录。";

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var members = new ConcurrentDictionary<string, SeltetixMemberAccount>(StringComparer.Ordinal);
        var sessions = new ConcurrentDictionary<string, SeltetixMemberAccount>(StringComparer.Ordinal);
        var avatars = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        app.MapPost("/api/auth/register.php", (SeltetixMemberRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Account) || string.IsNullOrWhiteSpace(request.Password))
            {
                return Reply(false, "INVALID_INPUT", "账号和密码不能为空。");
            }

            var member = new SeltetixMemberAccount
            {
                Account = request.Account,
                Password = request.Password,
                Nickname = string.IsNullOrWhiteSpace(request.Nickname) ? request.Account : request.Nickname
            };
            return members.TryAdd(member.Account, member)
                ? SignIn(sessions, member, "注册成功。")
                : Reply(false, "ACCOUNT_EXISTS", "该账号已被注册。");
        });

        app.MapPost("/api/auth/login.php", (SeltetixMemberRequest request) =>
        {
            if (!members.TryGetValue(request.Account, out var member) || member.Password != request.Password)
            {
                return Reply(false, "INVALID_CREDENTIALS", "账号或密码错误。");
            }

            return SignIn(sessions, member, "登录成功。");
        });

        app.MapPost("/api/auth/product_entitlement.php", (SeltetixMemberRequest request) =>
        {
            if (!sessions.TryGetValue(request.Token, out var member))
            {
                return Reply(false, "SESSION_EXPIRED", SessionExpired);
            }

            return Reply(true, "NOT_ENTITLED", "当前账号尚未开通本产品，付费功能保持锁定。", new
            {
                account = member.Account,
                nickname = member.Nickname,
                avatar_url = member.AvatarUrl,
                product_code = request.ProductCode,
                is_entitled = false,
                access_state = "locked",
                requires_device_binding = true,
                server_time = DateTimeOffset.UtcNow.ToString("O")
            });
        });

        app.MapPost("/api/auth/verify.php", () => Reply(false, "NOT_ENTITLED", "本产品尚未开通，授权校验未通过。"));

        app.MapPost("/api/auth/update_avatar.php", async (HttpRequest http) =>
        {
            var form = await http.ReadFormAsync();
            if (!sessions.TryGetValue(form["token"].ToString(), out var member))
            {
                return Reply(false, "SESSION_EXPIRED", SessionExpired);
            }

            var file = form.Files.GetFile("avatar");
            if (file is null || file.Length == 0)
            {
                return Reply(false, "AVATAR_EMPTY", "请选择要上传的头像图片。");
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var fileName = Uri.EscapeDataString(member.Account) + Path.GetExtension(file.FileName).ToLowerInvariant();
            avatars[fileName] = buffer.ToArray();
            member.AvatarUrl = "uploads/avatars/" + fileName;
            return Reply(true, "AVATAR_UPDATED", "头像已更新。", new { nickname = member.Nickname, avatar_url = member.AvatarUrl });
        });

        app.MapGet("/uploads/avatars/{fileName}", (string fileName) =>
            avatars.TryGetValue(fileName, out var bytes)
                ? Results.File(bytes, new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var type) ? type : "application/octet-stream")
                : Results.NotFound());

        app.MapPost("/api/auth/logout.php", (SeltetixMemberRequest request) =>
        {
            sessions.TryRemove(request.Token, out _);
            return Reply(true, "LOGGED_OUT", "已退出登录。");
        });

        return app;
    }

    private static IResult SignIn(ConcurrentDictionary<string, SeltetixMemberAccount> sessions, SeltetixMemberAccount member, string message)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        sessions[token] = member;
        return Reply(true, "OK", message, new { token, account = member.Account, nickname = member.Nickname });
    }

    private static IResult Reply(bool success, string code, string message, object? data = null) =>
        Results.Json(new { success, code, message, data });
}

internal sealed class SeltetixMemberRequest
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Token { get; set; } = "";
    [JsonPropertyName("product_code")]
    public string ProductCode { get; set; } = "";
}

internal sealed class SeltetixMemberAccount
{
    public string Account { get; init; } = "";
    public string Password { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string AvatarUrl { get; set; } = "";
}

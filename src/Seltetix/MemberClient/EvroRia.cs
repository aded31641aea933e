/*
 * Keeps a desktop app's membership and paid entitlement for one product, working both online and
 * offline. A passport token from login or registration is traded for a product entitlement, and
 * the result is cached per product in a user-scoped DPAPI-encrypted file. On startup, RestoreAsync
 * checks that cache against the device, then against the server, and falls back to a time-limited
 * offline grace when the server can't be reached. Every public call ends by turning the cache, or
 * the lack of one, into an immutable SeltetixMemberState through StateFromCache or Guest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Seltetix.MemberClient;

/// <summary>
/// Tier order matters to callers only through SeltetixMemberState: Guest means no cached passport
/// token, Registered means logged in without a valid product token, and Paid means a product token
/// whose access state is active or grace.
/// </summary>
public enum SeltetixMemberTier
{
    Guest = 0,
    Registered = 1,
    Paid = 2
}

/// <summary>
/// Settings for one EvroRia instance. ProductCode must not be blank, because the constructor
/// rejects it and it also names the cache file.
/// </summary>
public sealed class SeltetixMemberOptions
{
    public string BaseUrl { get; init; } = "https://member.dortebex.example";
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string AppVersion { get; init; } = "1.0.0";
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Browser page address for signing up. The product code is URI-escaped, so for example "A B"
    /// becomes "A%20B".
    /// </summary>
    public string RegisterUrl => BaseUrl.TrimEnd('/') + "/?mode=register&product=" + Uri.EscapeDataString(ProductCode);
    public string LoginUrl => BaseUrl.TrimEnd('/') + "/?mode=login&product=" + Uri.EscapeDataString(ProductCode);
}

/// <summary>
/// Immutable snapshot handed to the UI. It is built only by StateFromCache (Registered or Paid) or
/// Guest, never edited afterwards.
/// </summary>
public sealed class SeltetixMemberState
{
    public SeltetixMemberTier Tier { get; init; } = SeltetixMemberTier.Guest;
    /// <summary>
    /// True for both Registered and Paid, so an offline user whose paid access is locked still
    /// counts as logged in.
    /// </summary>
    public bool IsLoggedIn => Tier != SeltetixMemberTier.Guest;
    public bool IsEntitled => Tier == SeltetixMemberTier.Paid;
    public bool IsOffline { get; init; }
    /// <summary>
    /// Defaults to true, matching SeltetixApiData and SeltetixMemberCache, so a missing value means
    /// the device is checked.
    /// </summary>
    public bool RequiresDeviceBinding { get; init; } = true;
    public string Code { get; init; } = "";
    public string Account { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string AvatarUrl { get; init; } = "";
    public string MemberLevel { get; init; } = "";
    public string ExpireAt { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string AccessState { get; init; } = "guest";
    public string AuthNotice { get; init; } = "";
    public string Price { get; init; } = "";
    public string PriceType { get; init; } = "";
    public string PriceLabel { get; init; } = "";
    public string PurchaseUrl { get; init; } = "";
    public string PurchaseNote { get; init; } = "";
    public IReadOnlyList<string> EnabledModules { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = "";
    /// <summary>
    /// Module access needs both Paid tier and a case-insensitive match, so "Export" matches
    /// "export" but a Registered user gets false for every module.
    /// </summary>
    public bool CanUseModule(string moduleCode) => IsEntitled &&
        EnabledModules.Any(value => string.Equals(value, moduleCode, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Membership client for one product. It is not thread-safe in its file handling: concurrent calls
/// for the same product read and rewrite the same cache file.
/// </summary>
public sealed class EvroRia : IDisposable
{
    /// <summary>
    /// Login, registration and avatar upload go to this shared passport product, while entitlement
    /// and verify calls use options.ProductCode.
    /// </summary>
    private const string PassportProductCode = "SELTETIX_PASSPORT";
    private readonly SeltetixMemberOptions options;
    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose never disposes a caller's
    /// client.
    /// </summary>
    private readonly bool ownsClient;
    private readonly JsonSerializerOptions jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Throws ArgumentException for a blank ProductCode before anything else is touched.
    /// </summary>
    public EvroRia(SeltetixMemberOptions options, HttpClient? httpClient = null)
    {
        if (string.IsNullOrWhiteSpace(options.ProductCode))
        {
            throw new ArgumentException("必须填写 productCode。", nameof(options));
        }

        this.options = options;
        this.httpClient = httpClient ?? new HttpClient();
        ownsClient = httpClient is null;
        // The timeout is applied to a caller-supplied client as well. HttpClient throws
        // InvalidOperationException if Timeout is set after that client has already sent a
        // request.
        this.httpClient.Timeout = options.Timeout;
    }

    public SeltetixMemberOptions Options => options;

    /// <summary>
    /// Startup path. It uses the cached product token first, then falls back to a full entitlement
    /// exchange with the passport token, and treats connectivity failures at either step as going
    /// offline.
    /// </summary>
    public async Task<SeltetixMemberState> RestoreAsync(CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is null || string.IsNullOrWhiteSpace(cache.PassportToken))
        {
            return Guest("尚未登录星禾会员。");
        }

        // The binding check only runs when the cache says binding is required, since
        // SaveOnlineState stores an empty MachineCode otherwise. A mismatch deletes the cache, so
        // the next call starts as a guest.
        if (cache.RequiresDeviceBinding && !string.Equals(cache.MachineCode, SeltetixMachineCode.Get(), StringComparison.Ordinal))
        {
            SeltetixMemberCacheStore.Delete(options.ProductCode);
            return Guest("当前电脑与上次登录设备不一致，请重新登录。");
        }

        if (!string.IsNullOrWhiteSpace(cache.ProductToken))
        {
            try
            {
                var verified = await VerifyProductTokenAsync(cache.ProductToken, cache.RequiresDeviceBinding, cancellationToken);
                // A verify response that is a rejection rather than an exception falls through to
                // the passport exchange below. The product token can then be reissued without
                // logging in again.
                if (verified.Success && verified.Data is not null && !string.IsNullOrWhiteSpace(verified.Data.Token))
                {
                    return SaveVerifiedProductState(cache, verified.Data, verified.Message, verified.Code);
                }
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                // HttpRequestException or TaskCanceledException (the latter also raised by the
                // client timeout) means the server is treated as unreachable rather than the token
                // as invalid.
                return RestoreOffline(cache);
            }
        }

        try
        {
            return await ExchangeEntitlementAsync(cache.PassportToken, cancellationToken);
        }
        catch (Exception ex) when (IsConnectivityFailure(ex))
        {
            // The offline fallback also covers the exchange call, so a cache with a stale product
            // token still reaches the grace-period checks.
            return RestoreOffline(cache);
        }
    }

    /// <summary>
    /// Logs in against the passport product with no machine code. Only the exchange step that
    /// follows binds the result to this device and product.
    /// </summary>
    public async Task<SeltetixMemberState> LoginAsync(string account, string password, CancellationToken cancellationToken = default)
    {
        var envelope = await PostJsonAsync("/api/auth/login.php", new
        {
            account,
            password,
            product_code = PassportProductCode,
            machine_code = "",
            app_version = options.AppVersion
        }, cancellationToken);

        // A blank token counts as failure even when the server reports success. The server message
        // is used if non-empty, otherwise a local fallback message.
        if (!envelope.Success || envelope.Data is null || string.IsNullOrWhiteSpace(envelope.Data.Token))
        {
            return Guest(envelope.Message.Length > 0 ? envelope.Message : "会员登录失败。", envelope.Code);
        }

        return await ExchangeEntitlementAsync(envelope.Data.Token, cancellationToken);
    }

    /// <summary>
    /// Same flow as LoginAsync: register against the passport product, then exchange the returned
    /// token for this product's entitlement.
    /// </summary>
    public async Task<SeltetixMemberState> RegisterAsync(
        string account,
        string password,
        string nickname,
        string recoveryContact = "",
        CancellationToken cancellationToken = default)
    {
        var envelope = await PostJsonAsync("/api/auth/register.php", new
        {
            account,
            password,
            nickname,
            recovery_contact = recoveryContact,
            product_code = PassportProductCode,
            machine_code = "",
            app_version = options.AppVersion
        }, cancellationToken);

        if (!envelope.Success || envelope.Data is null || string.IsNullOrWhiteSpace(envelope.Data.Token))
        {
            return Guest(envelope.Message.Length > 0 ? envelope.Message : "会员注册失败。", envelope.Code);
        }

        return await ExchangeEntitlementAsync(envelope.Data.Token, cancellationToken);
    }

    /// <summary>
    /// Forces an online exchange with the cached passport token. Unlike RestoreAsync, it lets
    /// network exceptions propagate instead of falling back offline.
    /// </summary>
    public async Task<SeltetixMemberState> RefreshEntitlementAsync(CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is null || string.IsNullOrWhiteSpace(cache.PassportToken))
        {
            return Guest("请先登录星禾会员。");
        }

        return await ExchangeEntitlementAsync(cache.PassportToken, cancellationToken);
    }

    /// <summary>
    /// Uploads a new avatar using the passport token. File and network exceptions are not caught
    /// here and reach the caller.
    /// </summary>
    public async Task<SeltetixMemberState> UpdateAvatarAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is null || string.IsNullOrWhiteSpace(cache.PassportToken))
        {
            return Guest("请先登录星禾会员。");
        }

        // The stream must stay open until PostAsync has sent the form, which is why it is disposed
        // at the end of the method.
        await using var stream = File.OpenRead(imagePath);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(cache.PassportToken), "token");
        form.Add(new StringContent(PassportProductCode), "product_code");
        form.Add(new StringContent(""), "machine_code");
        form.Add(new StringContent(options.AppVersion), "app_version");
        form.Add(new StreamContent(stream), "avatar", Path.GetFileName(imagePath));
        using var response = await httpClient.PostAsync(BuildUrl("/api/auth/update_avatar.php"), form, cancellationToken);
        var envelope = await ReadEnvelopeAsync(response, cancellationToken);
        // On rejection the cache is left untouched and the old profile is returned with the
        // server's message.
        if (!envelope.Success || envelope.Data is null)
        {
            return StateFromCache(cache, false, envelope.Message);
        }

        // Only the nickname and avatar are replaced. A relative avatar path from the server is
        // made absolute against BaseUrl.
        cache.Nickname = envelope.Data.Nickname;
        cache.AvatarUrl = AbsoluteUrl(envelope.Data.AvatarUrl);
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, false, envelope.Message);
    }

    /// <summary>
    /// Revokes the product token before the passport token. Both calls are best effort, and the
    /// local cache is deleted whether or not they succeed.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
        if (cache is not null)
        {
            await RevokeBestEffortAsync(cache.ProductToken, cancellationToken);
            await RevokeBestEffortAsync(cache.PassportToken, cancellationToken);
        }

        SeltetixMemberCacheStore.Delete(options.ProductCode);
    }

    /// <summary>
    /// Trades a passport token for this product's entitlement, bound to the current machine code.
    /// On success it replaces the cache entirely.
    /// </summary>
    private async Task<SeltetixMemberState> ExchangeEntitlementAsync(string passportToken, CancellationToken cancellationToken)
    {
        var envelope = await PostJsonAsync("/api/auth/product_entitlement.php", new
        {
            token = passportToken,
            product_code = options.ProductCode,
            machine_code = SeltetixMachineCode.Get(),
            app_version = options.AppVersion
        }, cancellationToken);

        if (!envelope.Success || envelope.Data is null)
        {
            var cache = SeltetixMemberCacheStore.Load(options.ProductCode);
            // A failure message containing either of the two login-related phrases is taken to
            // mean the passport token is no longer valid, so the cache is dropped and the user
            // becomes a guest.
            if (envelope.Message.Contains("登录状态", StringComparison.Ordinal)
                || envelope.Message.Contains("重新登录", StringComparison.Ordinal))
            {
                if (envelope.Message.Length > 0)
                {
                    SeltetixMemberCacheStore.Delete(options.ProductCode);
                    return Guest(envelope.Message, envelope.Code);
                }
            }

            // Any other failure keeps the cached profile and tier and is reported as online with
            // the server message. It returns Guest only when nothing is cached.
            return cache is null ? Guest(envelope.Message, envelope.Code) : StateFromCache(cache, false, envelope.Message, envelope.Code);
        }

        return SaveOnlineState(passportToken, envelope.Data, envelope.Message, envelope.Code);
    }

    /// <summary>
    /// The machine code is sent only when the cached state requires device binding; otherwise an
    /// empty string is sent.
    /// </summary>
    private async Task<SeltetixApiEnvelope> VerifyProductTokenAsync(string productToken, bool requiresDeviceBinding, CancellationToken cancellationToken)
    {
        return await PostJsonAsync("/api/auth/verify.php", new
        {
            token = productToken,
            product_code = options.ProductCode,
            machine_code = requiresDeviceBinding ? SeltetixMachineCode.Get() : "",
            app_version = options.AppVersion
        }, cancellationToken);
    }

    /// <summary>
    /// Builds a fresh cache from a successful exchange. Fields from an older cache, such as avatar
    /// or nickname, are not merged in.
    /// </summary>
    private SeltetixMemberState SaveOnlineState(string passportToken, SeltetixApiData data, string message, string code)
    {
        var now = DateTimeOffset.UtcNow;
        // ProductToken is stored only when the server says the user is entitled, so StateFromCache
        // reports Registered for a logged-in but unpaid user.
        var cache = new SeltetixMemberCache
        {
            ProductCode = options.ProductCode,
            MachineCode = data.RequiresDeviceBinding ? SeltetixMachineCode.Get() : "",
            RequiresDeviceBinding = data.RequiresDeviceBinding,
            PassportToken = passportToken,
            ProductToken = data.IsEntitled ? data.Token : "",
            Account = data.Account,
            Nickname = data.Nickname,
            AvatarUrl = AbsoluteUrl(data.AvatarUrl),
            MemberLevel = data.MemberLevel,
            ExpireAt = data.ExpireAt,
            ProductName = data.ProductName.Length > 0 ? data.ProductName : options.ProductName,
            AccessState = data.AccessState.Length > 0 ? data.AccessState : (data.IsEntitled ? "active" : "locked"),
            AuthNotice = data.AuthNotice,
            Price = data.Price,
            PriceType = data.PriceType,
            PriceLabel = data.PriceLabel,
            PurchaseUrl = data.PurchaseUrl,
            PurchaseNote = data.PurchaseNote,
            EnabledModules = data.EnabledModules,
            ServerTimeUtc = data.ServerTime,
            OfflineValidUntilUtc = data.OfflineValidUntil,
            LastVerifiedLocalUtc = now.ToString("O"),
            LastSeenLocalUtc = now.ToString("O")
        };
        // Saved before the state is returned, so a crash after this point still leaves the new
        // entitlement on disk.
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, false, message, code);
    }

    /// <summary>
    /// Merges a successful product-token verify into the existing cache. Empty server strings keep
    /// the cached values, and price fields and modules are left as they were.
    /// </summary>
    private SeltetixMemberState SaveVerifiedProductState(SeltetixMemberCache cache, SeltetixApiData data, string message, string code)
    {
        var now = DateTimeOffset.UtcNow;
        cache.ProductToken = data.Token;
        cache.Account = data.Account.Length > 0 ? data.Account : cache.Account;
        cache.Nickname = data.Nickname.Length > 0 ? data.Nickname : cache.Nickname;
        cache.AvatarUrl = data.AvatarUrl.Length > 0 ? AbsoluteUrl(data.AvatarUrl) : cache.AvatarUrl;
        cache.MemberLevel = data.MemberLevel.Length > 0 ? data.MemberLevel : cache.MemberLevel;
        cache.ExpireAt = data.ExpireAt.Length > 0 ? data.ExpireAt : cache.ExpireAt;
        cache.RequiresDeviceBinding = data.RequiresDeviceBinding;
        cache.MachineCode = data.RequiresDeviceBinding ? SeltetixMachineCode.Get() : "";
        // Forced to active because a successful verify with a token is what proves entitlement.
        // StateFromCache then reports Paid.
        cache.AccessState = "active";
        cache.AuthNotice = data.AuthNotice.Length > 0 ? data.AuthNotice : cache.AuthNotice;
        // The server time and offline deadline are replaced even if empty. RestoreOffline would
        // then fail to parse them and lock paid access.
        cache.ServerTimeUtc = data.ServerTime;
        cache.OfflineValidUntilUtc = data.OfflineValidUntil;
        cache.LastVerifiedLocalUtc = now.ToString("O");
        cache.LastSeenLocalUtc = now.ToString("O");
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, false, message, code);
    }

    /// <summary>
    /// Decides what a user gets while the server is unreachable. A profile without a product token
    /// stays Registered; otherwise the grace window is checked and paid access is either kept or
    /// locked.
    /// </summary>
    private SeltetixMemberState RestoreOffline(SeltetixMemberCache cache)
    {
        if (string.IsNullOrWhiteSpace(cache.ProductToken))
        {
            return StateFromCache(cache, true, "当前无法连接会员服务器，已显示上次登录的会员资料；付费功能仍保持锁定。", "OFFLINE_NOT_ENTITLED");
        }

        // All four timestamps must parse. If any one is missing or malformed, paid access is
        // locked and the user must go online.
        if (!DateTimeOffset.TryParse(cache.ServerTimeUtc, out var serverTime)
            || !DateTimeOffset.TryParse(cache.OfflineValidUntilUtc, out var offlineUntil)
            || !DateTimeOffset.TryParse(cache.LastVerifiedLocalUtc, out var verifiedLocal)
            || !DateTimeOffset.TryParse(cache.LastSeenLocalUtc, out var lastSeenLocal))
        {
            return LockPaidOffline(cache, "本机没有完整的离线授权记录，请联网验证。", "OFFLINE_CACHE_INVALID");
        }

        var nowUtc = DateTimeOffset.UtcNow;
        // Allows five minutes of clock drift. For example, if last seen is 12:00, a clock reading
        // 11:56 passes but 11:54 is treated as a rollback.
        if (nowUtc < lastSeenLocal.AddMinutes(-5))
        {
            return LockPaidOffline(cache, "检测到系统时间明显倒退，请校准时间并联网验证。", "CLOCK_ROLLBACK");
        }

        // The grace length comes from the server's own timestamps and is applied to the local
        // verification time, so a server-to-local clock offset does not move the deadline. For
        // example, a 72-hour server window verified locally at 09:58 ends at 09:58 three days
        // later.
        var graceLength = offlineUntil - serverTime;
        var localDeadline = verifiedLocal + graceLength;
        // A zero or negative window means the server granted no offline grace, which locks paid
        // access immediately.
        if (graceLength <= TimeSpan.Zero || nowUtc > localDeadline)
        {
            return LockPaidOffline(cache, "离线授权宽限已结束，请联网验证后继续使用付费功能。", "OFFLINE_EXPIRED");
        }

        // Moving last-seen forward on every successful offline restore is what makes the rollback
        // check above compare against the newest time the app has observed.
        cache.LastSeenLocalUtc = nowUtc.ToString("O");
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        // Remaining time is rounded up to whole hours, with a floor of 1. For example, 22.3 hours
        // shows as 23 hours, while 30.2 hours becomes 31 hours and then ceil(31/24) = 2 days.
        var hoursLeft = Math.Max(1, (int)Math.Ceiling((localDeadline - nowUtc).TotalHours));
        var message = hoursLeft >= 24
            ? $"当前处于离线授权宽限，剩余约 {Math.Ceiling(hoursLeft / 24.0):0} 天。"
            : $"当前处于离线授权宽限，剩余约 {hoursLeft} 小时。";
        return StateFromCache(cache, true, message, "OFFLINE_GRACE");
    }

    /// <summary>
    /// Locking clears the product token on disk. Later offline restores therefore stay Registered,
    /// and RestoreAsync skips the verify step and goes straight to the passport exchange.
    /// </summary>
    private SeltetixMemberState LockPaidOffline(SeltetixMemberCache cache, string message, string code)
    {
        cache.ProductToken = "";
        cache.AccessState = "locked";
        SeltetixMemberCacheStore.Save(options.ProductCode, cache);
        return StateFromCache(cache, true, message, code);
    }

    /// <summary>
    /// Never produces Guest. Paid requires a non-blank product token and an access state of exactly
    /// "active" or "grace" (case-sensitive); anything else gives Registered.
    /// </summary>
    private SeltetixMemberState StateFromCache(SeltetixMemberCache cache, bool isOffline, string message, string code = "")
    {
        var paid = !string.IsNullOrWhiteSpace(cache.ProductToken)
            && (cache.AccessState == "active" || cache.AccessState == "grace");
        return new SeltetixMemberState
        {
            Tier = paid ? SeltetixMemberTier.Paid : SeltetixMemberTier.Registered,
            IsOffline = isOffline,
            RequiresDeviceBinding = cache.RequiresDeviceBinding,
            Code = code,
            Account = cache.Account,
            Nickname = cache.Nickname,
            AvatarUrl = cache.AvatarUrl,
            MemberLevel = cache.MemberLevel,
            ExpireAt = cache.ExpireAt,
            ProductCode = cache.ProductCode,
            ProductName = cache.ProductName,
            AccessState = cache.AccessState,
            AuthNotice = cache.AuthNotice,
            Price = cache.Price,
            PriceType = cache.PriceType,
            PriceLabel = cache.PriceLabel,
            PurchaseUrl = cache.PurchaseUrl,
            PurchaseNote = cache.PurchaseNote,
            EnabledModules = cache.EnabledModules,
            Message = message
        };
    }

    /// <summary>
    /// Used whenever there is no usable cache. It carries only the configured product identity plus
    /// the message and code.
    /// </summary>
    private SeltetixMemberState Guest(string message, string code = "")
    {
        return new SeltetixMemberState
        {
            Tier = SeltetixMemberTier.Guest,
            ProductCode = options.ProductCode,
            ProductName = options.ProductName,
            AccessState = "guest",
            Code = code,
            Message = message
        };
    }

    /// <summary>
    /// Posts the anonymous payload as JSON using the case-insensitive options. Its property names
    /// are written as declared, such as product_code.
    /// </summary>
    private async Task<SeltetixApiEnvelope> PostJsonAsync(string path, object payload, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(BuildUrl(path), payload, jsonOptions, cancellationToken);
        return await ReadEnvelopeAsync(response, cancellationToken);
    }

    /// <summary>
    /// Reads the body whatever the HTTP status is, so a JSON error envelope on a 4xx or 5xx
    /// response still reaches the caller with its message and code.
    /// </summary>
    private async Task<SeltetixApiEnvelope> ReadEnvelopeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            // Case-insensitive matching lets unattributed names like "success" and "token" bind.
            // Snake-case names rely on the JsonPropertyName attributes.
            var envelope = JsonSerializer.Deserialize<SeltetixApiEnvelope>(body, jsonOptions);
            // A body of literal "null" deserializes to null and becomes a failed envelope, since
            // Success defaults to false.
            return envelope ?? new SeltetixApiEnvelope { Message = "会员服务器返回为空。" };
        }
        catch (JsonException)
        {
            // A non-JSON body, such as an HTML error page, gives a format message on a 2xx status
            // and an unavailable message otherwise.
            return new SeltetixApiEnvelope
            {
                Success = false,
                Message = response.IsSuccessStatusCode ? "会员服务器返回格式异常。" : "会员服务器暂时不可用。"
            };
        }
    }

    /// <summary>
    /// Blank tokens are skipped, and every exception is swallowed, so logout never fails because of
    /// the server.
    /// </summary>
    private async Task RevokeBestEffortAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            await PostJsonAsync("/api/auth/logout.php", new { token }, cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims slashes on both sides so exactly one separates them. For example, base ending in "/"
    /// plus "/api/x" gives "base/api/x".
    /// </summary>
    private string BuildUrl(string path) => options.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    /// <summary>
    /// Blank and already-absolute values pass through unchanged. A relative value like
    /// "/uploads/a.png" becomes "base/uploads/a.png".
    /// </summary>
    private string AbsoluteUrl(string value)
    {
        return string.IsNullOrWhiteSpace(value) || Uri.TryCreate(value, UriKind.Absolute, out _)
            ? value
            : options.BaseUrl.TrimEnd('/') + "/" + value.TrimStart('/');
    }
    /// <summary>
    /// Only these two exception types count as offline. Other exceptions, including JSON and IO
    /// errors, propagate to the caller.
    /// </summary>
    private static bool IsConnectivityFailure(Exception ex) =>
        ex is HttpRequestException || ex is TaskCanceledException;

    public void Dispose()
    {
        if (ownsClient)
        {
            httpClient.Dispose();
        }
    }
}

/// <summary>
/// Common response wrapper. When parsing fails, ReadEnvelopeAsync builds one locally with Success
/// left false.
/// </summary>
internal sealed class SeltetixApiEnvelope
{
    public bool Success { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public SeltetixApiData? Data { get; set; }
}

/// <summary>
/// Payload of auth responses. Snake-case server names are mapped by attribute, and any missing
/// string field stays empty rather than null.
/// </summary>
internal sealed class SeltetixApiData
{
    public string Token { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    [JsonPropertyName("avatar_url")]
    public string AvatarUrl { get; set; } = "";
    [JsonPropertyName("member_level")]
    public string MemberLevel { get; set; } = "";
    [JsonPropertyName("product_code")]
    public string ProductCode { get; set; } = "";
    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = "";
    [JsonPropertyName("access_state")]
    public string AccessState { get; set; } = "";
    [JsonPropertyName("is_entitled")]
    public bool IsEntitled { get; set; }
    [JsonPropertyName("feature_tier")]
    public string FeatureTier { get; set; } = "";
    [JsonPropertyName("auth_notice")]
    public string AuthNotice { get; set; } = "";
    [JsonPropertyName("expire_at")]
    public string ExpireAt { get; set; } = "";
    [JsonPropertyName("server_time")]
    public string ServerTime { get; set; } = "";
    [JsonPropertyName("offline_valid_until")]
    public string OfflineValidUntil { get; set; } = "";
    [JsonPropertyName("offline_grace_days")]
    public int OfflineGraceDays { get; set; }
    /// <summary>
    /// Defaults to true when the server omits the field, so a missing value keeps device binding
    /// on.
    /// </summary>
    [JsonPropertyName("requires_device_binding")]
    public bool RequiresDeviceBinding { get; set; } = true;
    public string Price { get; set; } = "";
    [JsonPropertyName("price_type")]
    public string PriceType { get; set; } = "";
    [JsonPropertyName("price_label")]
    public string PriceLabel { get; set; } = "";
    [JsonPropertyName("purchase_url")]
    public string PurchaseUrl { get; set; } = "";
    [JsonPropertyName("purchase_note")]
    public string PurchaseNote { get; set; } = "";
    [JsonPropertyName("enabled_modules")]
    public List<string> EnabledModules { get; set; } = new();
}

/// <summary>
/// Persisted per-product state. Timestamps are kept as strings, and the local ones are written in
/// round-trip "O" format.
/// </summary>
internal sealed class SeltetixMemberCache
{
    public string ProductCode { get; set; } = "";
    public string MachineCode { get; set; } = "";
    /// <summary>
    /// When true, RestoreAsync compares MachineCode with the current machine code before using
    /// anything else.
    /// </summary>
    public bool RequiresDeviceBinding { get; set; } = true;
    public string PassportToken { get; set; } = "";
    public string ProductToken { get; set; } = "";
    public string Account { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string MemberLevel { get; set; } = "";
    public string ExpireAt { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// The default "registered" is neither "active" nor "grace", so a cache without an explicit
    /// state is never Paid.
    /// </summary>
    public string AccessState { get; set; } = "registered";
    public string AuthNotice { get; set; } = "";
    public string Price { get; set; } = "";
    public string PriceType { get; set; } = "";
    public string PriceLabel { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PurchaseNote { get; set; } = "";
    public List<string> EnabledModules { get; set; } = new();
    public string ServerTimeUtc { get; set; } = "";
    public string OfflineValidUntilUtc { get; set; } = "";
    public string LastVerifiedLocalUtc { get; set; } = "";
    public string LastSeenLocalUtc { get; set; } = "";
}

/// <summary>
/// Device fingerprint sent to the server and stored in the cache for the binding check.
/// </summary>
internal static class SeltetixMachineCode
{
    public static string Get()
    {
        // Joins the machine name, user name and registry MachineGuid, then hashes them with
        // SHA-256 into 64 lowercase hex characters. A different Windows user on the same PC
        // therefore gets a different code.
        var raw = string.Join("|", Environment.MachineName, Environment.UserName, ReadMachineGuid());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If the key or value is missing, or the read throws, the fingerprint falls back to an
            // empty GUID part. It then depends only on the machine and user names.
            return Convert.ToString(key?.GetValue("MachineGuid")) ?? "";
        }
        catch
        {
            return "";
        }
    }
}

/// <summary>
/// File-based persistence of SeltetixMemberCache, one encrypted file per product code.
/// </summary>
internal static class SeltetixMemberCacheStore
{
    /// <summary>
    /// Uses default case-sensitive names, so Load only reads files in the format that Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public static SeltetixMemberCache? Load(string productCode)
    {
        var path = GetPath(productCode);
        if (!File.Exists(path))
        {
            return null;
        }

        // Any read, base64, decryption or JSON error yields null. Callers then treat a damaged
        // cache, or one from another Windows user, as not logged in.
        try
        {
            var protectedText = File.ReadAllText(path, Encoding.UTF8);
            var json = SeltetixDpapi.UnprotectString(protectedText);
            return JsonSerializer.Deserialize<SeltetixMemberCache>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string productCode, SeltetixMemberCache cache)
    {
        var path = GetPath(productCode);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(cache, JsonOptions);
        var protectedText = SeltetixDpapi.ProtectString(json);
        // The data is written to a temporary file and then moved over the target, so a crash
        // mid-write leaves the previous cache intact instead of a truncated file.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, protectedText, new UTF8Encoding(false));
        File.Move(tempPath, path, true);
    }

    public static void Delete(string productCode)
    {
        var path = GetPath(productCode);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static string GetPath(string productCode)
    {
        // The product code is upper-cased before hashing, so "abc" and "ABC" share one file. The
        // hash keeps the file name free of path characters.
        var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productCode.ToUpperInvariant()))).ToLowerInvariant();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dortebex", "MemberClient", fileName + ".dat");
    }
}

/// <summary>
/// Thin wrapper over Windows DPAPI. Data is encrypted with no extra entropy and flags 0, so it can
/// be decrypted by the same Windows user.
/// </summary>
internal static class SeltetixDpapi
{
    /// <summary>
    /// Encrypts UTF-8 bytes and base64-encodes the result so it can be stored as text.
    /// </summary>
    public static string ProtectString(string text)
    {
        return Convert.ToBase64String(CryptProtect(Encoding.UTF8.GetBytes(text)));
    }

    public static string UnprotectString(string protectedText)
    {
        return Encoding.UTF8.GetString(CryptUnprotect(Convert.FromBase64String(protectedText)));
    }

    /// <summary>
    /// The input buffer is owned by DataBlob and released by its Dispose. The output buffer is
    /// allocated by the API and released in finally.
    /// </summary>
    private static byte[] CryptProtect(byte[] input)
    {
        using var dataIn = new DataBlob(input);
        var dataOut = new DATA_BLOB();
        try
        {
            // A false return is turned into an exception, which Load catches and maps to a missing
            // cache.
            if (!CryptProtectData(ref dataIn.Blob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref dataOut))
            {
                throw new InvalidOperationException("DPAPI 加密失败。");
            }

            return dataOut.ToArray();
        }
        finally
        {
            // Runs even when the call fails; Free is a no-op while pbData is still zero.
            dataOut.Free();
        }
    }

    private static byte[] CryptUnprotect(byte[] input)
    {
        using var dataIn = new DataBlob(input);
        var dataOut = new DATA_BLOB();
        try
        {
            if (!CryptUnprotectData(ref dataIn.Blob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref dataOut))
            {
                throw new InvalidOperationException("DPAPI 解密失败。");
            }

            return dataOut.ToArray();
        }
        finally
        {
            dataOut.Free();
        }
    }

    /// <summary>
    /// Class wrapper so the struct field can be passed by ref to the native call while the
    /// unmanaged copy is freed deterministically.
    /// </summary>
    private sealed class DataBlob : IDisposable
    {
        /// <summary>
        /// Must be a field rather than a property, because ref arguments cannot refer to
        /// properties.
        /// </summary>
        public DATA_BLOB Blob;

        public DataBlob(byte[] bytes)
        {
            Blob.cbData = bytes.Length;
            // Copies the managed bytes into unmanaged memory, because the native API receives only
            // a length and a pointer.
            Blob.pbData = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, Blob.pbData, bytes.Length);
        }

        public void Dispose()
        {
            if (Blob.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Blob.pbData);
                Blob.pbData = IntPtr.Zero;
                Blob.cbData = 0;
            }
        }
    }

    /// <summary>
    /// Layout must match the native blob: a byte count followed by a pointer.
    /// </summary>
    internal struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;

        public byte[] ToArray()
        {
            var result = new byte[cbData];
            // A zero-length blob returns an empty array without reading from the pointer.
            if (cbData > 0)
            {
                Marshal.Copy(pbData, result, 0, cbData);
            }

            return result;
        }

        /// <summary>
        /// Releases buffers returned by the DPAPI calls and clears the fields, so calling it again
        /// does nothing.
        /// </summary>
        public void Free()
        {
            if (pbData != IntPtr.Zero)
            {
                LocalFree(pbData);
                pbData = IntPtr.Zero;
                cbData = 0;
            }
        }
    }

    /// <summary>
    /// Returns false on failure. SetLastError keeps the Win32 error available, though the wrappers
    /// only check the return value.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string? szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    /// <summary>
    /// Frees the output buffers returned by both DPAPI calls.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);
}

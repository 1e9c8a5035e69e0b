/*
 * Wraps the account JSON API. Each public method goes through RequestAsync, which adds a bearer
 * token when given a session and returns a detached copy of the reply's "data" element. It turns
 * HTTP 401, any other unsuccessful status, and a body "code" other than 1 into
 * AccountApiException. Text and Number read fields leniently, giving "" or 0 for absent or
 * mistyped values, so callers check for zero or empty results themselves. For a purchase, the
 * order id from CreateOrderAsync is passed to PrepayAsync and then to IsPaidAsync.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PaiJuDaShi.Windows;

/// One account session, as returned by login/register.
internal sealed record AccountSession(int UserId, string Mobile, string Token);

/// <summary>
/// Unauthorized is set by RequestAsync for HTTP 401 and for a body code of -1, marking failures
/// tied to the session token rather than to the service.
/// </summary>
internal sealed class AccountApiException(string message, bool unauthorized = false) : Exception(message)
{
    public bool Unauthorized { get; } = unauthorized;
}

/// Small client for the account JSON API.
internal sealed class AccountClient(HttpClient http)
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails as not successful. The setting
    /// PAIJUDASHI_ACCOUNT_URL points it at another server, such as the stand-in in stubs/AccountServer.
    /// </summary>
    public static AccountClient Production { get; } = new(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("PAIJUDASHI_ACCOUNT_URL") ?? "https://account.example/mobileapi/"),
        Timeout = TimeSpan.FromSeconds(15)
    });

    public async Task SendCodeAsync(string mobile, CancellationToken ct)
    {
        await RequestAsync(HttpMethod.Post, "auth/verification-codes", new { mobile, scene = "login" }, null, ct);
    }

    public async Task<AccountSession> LoginAsync(string mobile, string code, bool register, CancellationToken ct)
    {
        var json = await RequestAsync(HttpMethod.Post, register ? "auth/register" : "auth/login",
            new { mobile, code, channel = 4 }, null, ct);
        var session = new AccountSession(Number(json, "user_id"), Text(json, "mobile"), Text(json, "token"));
        // Since Number and Text fall back to 0 and "", a reply without user_id or token lands here
        // as zero or empty and is rejected instead of becoming a session.
        if (session.UserId <= 0 || session.Token.Length <= 0)
            throw new AccountApiException("登录响应不完整");
        return session;
    }

    public async Task<Membership> MembershipAsync(AccountSession account, CancellationToken ct)
    {
        var json = await RequestAsync(HttpMethod.Get, "membership/my-subscription", null, account, ct);
        // expires stays null when the field is absent or unparsable, and the lifted comparison
        // null > now is false, so Active comes out false even with is_member 1. An expiry already
        // in the past also gives inactive.
        DateTimeOffset? expires = DateTimeOffset.TryParse(Text(json, "member_expire_time"), out var value) ? value : null;
        return new Membership(Number(json, "is_member") == 1 && expires > DateTimeOffset.UtcNow,
            Text(json, "plan_name"), expires);
    }

    public async Task<MembershipPlan[]> PlansAsync(CancellationToken ct)
    {
        var json = await RequestAsync(HttpMethod.Get, "membership/plans", null, null, ct);
        // Plans whose id or duration_days is missing, non-numeric or not positive read as 0 and
        // are filtered out.
        return json.EnumerateArray().Select(plan => new MembershipPlan(
            Number(plan, "id"), Text(plan, "name"), Number(plan, "duration_days"), Text(plan, "price")))
            .Where(plan => plan.Id > 0 && plan.Days > 0).ToArray();
    }

    public async Task<int> CreateOrderAsync(AccountSession account, int plan, CancellationToken ct)
    {
        var order = Number(await RequestAsync(HttpMethod.Post, "membership/subscriptions",
            new { plan_id = plan, pay_way = 2 }, account, ct), "order_id");
        if (order <= 0) throw new AccountApiException("下单响应缺少订单号");
        return order;
    }

    public async Task<WeChatOrder> PrepayAsync(AccountSession account, int id, CancellationToken ct)
    {
        var json = await RequestAsync(HttpMethod.Post, "pay/transactions", new { order_id = id, from = "membership", pay_way = 2 }, account, ct);
        var mode = Number(json, "pay_way");
        // Pay mode 1 yields an order with a null CodeUrl, so no QR link is expected for it.
        if (mode == 1) return new WeChatOrder(id, null);
        if (mode != 2 || !json.TryGetProperty("config", out var config))
            throw new AccountApiException("服务器未返回微信支付配置");

        // config may be the link itself as a JSON string, or an object carrying it under code_url.
        var codeText = config.ValueKind == JsonValueKind.String ? config.GetString() : Text(config, "code_url");
        // Only an absolute URI with scheme "weixin" and host "wxpay" (host compared
        // case-insensitively) is passed on; anything else fails the prepay call.
        if (codeText is null || !Uri.TryCreate(codeText, UriKind.Absolute, out var codeUrl)
            || codeUrl.Scheme != "weixin" || !codeUrl.Host.Equals("wxpay", StringComparison.OrdinalIgnoreCase))
            throw new AccountApiException("服务器未返回有效的微信支付二维码");
        return new WeChatOrder(id, codeText);
    }

    public async Task<bool> IsPaidAsync(AccountSession account, int id, CancellationToken ct)
    {
        var json = await RequestAsync(HttpMethod.Get, "pay/transactions/" + id + "?from=membership", null, account, ct);
        // A missing or non-numeric pay_status reads as 0, so only an explicit 1 counts as paid.
        return Number(json, "pay_status") == 1;
    }

    public async Task LogoutAsync(AccountSession account, CancellationToken ct)
    {
        await RequestAsync(HttpMethod.Delete, "auth/sessions/current", null, account, ct);
    }

    private async Task<JsonElement> RequestAsync(HttpMethod method, string path, object? body,
        AccountSession? account, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        if (account is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.Token);
        using var response = await http.SendAsync(request, ct);
        // The 401 check comes before IsSuccessStatusCode so that an expired session gets the
        // Unauthorized flag instead of the generic error.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new AccountApiException("登录已过期，请重新登录", true);
        if (!response.IsSuccessStatusCode) throw new AccountApiException("服务暂不可用，请稍后重试");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct), default);
        var root = document.RootElement;
        var code = Number(root, "code");
        // A reply without "code" reads as 0 and is treated as a failure like any other value but
        // 1.
        if (code != 1)
        {
            var text = Text(root, "msg");
            throw new AccountApiException(text is { Length: > 0 } ? text : "请求失败", code == -1);
        }
        // The document is disposed when the method returns, so data is cloned to outlive it. With
        // no "data" the default element is returned, which Text treats as a non-object, so every
        // field then reads "" or 0.
        return root.TryGetProperty("data", out var data) ? data.Clone() : default;
    }

    private static string Text(JsonElement json, string property)
    {
        // Number and string values both use their raw text: {"id":7} and {"id":"7"} each give "7",
        // while 7.5 gives "7.5", which Number's int.TryParse rejects as 0.
        return json.ValueKind == JsonValueKind.Object && json.TryGetProperty(property, out var value)
            && value.ValueKind is JsonValueKind.Number or JsonValueKind.String
            ? value.ToString() : "";
    }

    private static int Number(JsonElement json, string property)
    {
        return int.TryParse(Text(json, property), out var value) ? value : 0;
    }
}

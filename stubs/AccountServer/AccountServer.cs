// A stand-in for the account and billing service that the Windows program's AccountClient calls.
// It serves the same routes under /mobileapi/ in the same envelope ({code: 1, msg, data}; HTTP 401
// for a missing or dropped token), keeps everything in memory, prints each verification code on
// its console in place of an SMS, and takes no payment: an order stays unpaid until a test's own
// call to Accounts.MarkPaid marks it paid. Start it on loopback:
//   dotnet run --project stubs/AccountServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;

namespace PaiJuDaShi.Stubs;

/// <summary>
/// Maps each route under /mobileapi to one Accounts method, and Accounts keeps every code, user,
/// session and order behind a single lock. A caller first requests a code, a six-digit number
/// stored per mobile, then registers or logs in with it. Success removes the code and returns a
/// fresh 32-character hex token tied to the user id. Later routes take that token from the Bearer
/// header, so a missing header gives an empty token and a 401. Order ids are list positions plus
/// one. Membership chains paid orders by payment time, each starting at the later of the previous
/// expiry and its own payment.
/// </summary>
public static class AccountServer
{
    public static void Main(string[] args) =>
        Create(args, new Accounts((mobile, code) => Console.WriteLine($"verification code for {mobile}: {code}"))).Run();

    public static WebApplication Create(string[] args, Accounts accounts)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var api = app.MapGroup("/mobileapi");
        api.MapPost("/auth/verification-codes", (SignIn body) => accounts.SendCode(body.Mobile));
        api.MapPost("/auth/register", (SignIn body) => accounts.SignIn(body.Mobile, body.Code, register: true));
        api.MapPost("/auth/login", (SignIn body) => accounts.SignIn(body.Mobile, body.Code, register: false));
        api.MapDelete("/auth/sessions/current", (HttpRequest request) => accounts.SignOut(Token(request)));
        api.MapGet("/membership/plans", () => Accounts.Ok(Accounts.Plans));
        api.MapGet("/membership/my-subscription", (HttpRequest request) => accounts.Membership(Token(request)));
        api.MapPost("/membership/subscriptions", (HttpRequest request, Subscribe body) => accounts.Order(Token(request), body.PlanId));
        api.MapPost("/pay/transactions", (HttpRequest request, Prepay body) => accounts.Prepay(Token(request), body.OrderId));
        api.MapGet("/pay/transactions/{id:int}", (HttpRequest request, int id) => accounts.PayStatus(Token(request), id));
        return app;
    }

    private static string Token(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";

    private sealed record SignIn(string? Mobile, string? Code);
    private sealed record Subscribe(int PlanId);
    private sealed record Prepay(int OrderId);
}

/// The service's users, sessions and orders, in memory.
public sealed class Accounts(Action<string, string> sms)
{
    public sealed record Plan(int Id, string Name, int DurationDays, string Price);
    private sealed record PlanOrder(int Id, int User, Plan Plan, string CodeUrl)
    {
        public DateTimeOffset? PaidAt { get; set; }
    }

    public static readonly Plan[] Plans = [new(1, "月卡", 30, "19.90"), new(2, "季卡", 90, "49.90"), new(3, "年卡", 365, "168.00")];

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _codes = [];
    private readonly Dictionary<string, int> _users = [];
    private readonly Dictionary<string, int> _sessions = [];
    private readonly List<PlanOrder> _orders = [];

    public static IResult Ok(object? data = null) => Results.Json(new { code = 1, msg = "ok", data });
    private static IResult Refused(string msg) => Results.Json(new { code = 0, msg });

    public IResult SendCode(string? mobile)
    {
        if (mobile is not { Length: 11 } || !mobile.All(char.IsAsciiDigit)) return Refused("手机号不正确");
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        lock (_gate) _codes[mobile] = code;
        sms(mobile, code);
        return Ok();
    }

    public IResult SignIn(string? mobile, string? code, bool register)
    {
        lock (_gate)
        {
            if (mobile is null || code is null || _codes.GetValueOrDefault(mobile) != code) return Refused("验证码错误");
            if (register == _users.ContainsKey(mobile)) return Refused(register ? "该手机号已注册" : "该手机号未注册");
            _codes.Remove(mobile);
            if (register) _users[mobile] = _users.Count + 1;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _sessions[token] = _users[mobile];
            return Ok(new { user_id = _users[mobile], mobile, token });
        }
    }

    public IResult SignOut(string token)
    {
        lock (_gate) return _sessions.Remove(token) ? Ok() : Results.Unauthorized();
    }

    /// <summary>A member from an order's payment for its plan's days, each later payment adding on.</summary>
    public IResult Membership(string token)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(token, out var user)) return Results.Unauthorized();
            DateTimeOffset? expires = null;
            Plan? plan = null;
            foreach (var order in _orders.Where(order => order.User == user && order.PaidAt is not null).OrderBy(order => order.PaidAt))
            {
                var from = expires > order.PaidAt ? expires.Value : order.PaidAt!.Value;
                (expires, plan) = (from.AddDays(order.Plan.DurationDays), order.Plan);
            }
            var member = expires > DateTimeOffset.UtcNow;
            return Ok(new { is_member = member ? 1 : 0, plan_name = plan?.Name ?? "", member_expire_time = expires?.ToString("O") });
        }
    }

    public IResult Order(string token, int planId)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(token, out var user)) return Results.Unauthorized();
            if (Plans.FirstOrDefault(plan => plan.Id == planId) is not { } chosen) return Refused("套餐不存在");
            var id = _orders.Count + 1;
            _orders.Add(new PlanOrder(id, user, chosen, "weixin://wxpay/bizpayurl?pr=" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6))));
            return Ok(new { order_id = id });
        }
    }

    public IResult Prepay(string token, int orderId) =>
        WithOrder(token, orderId, order => Ok(new { pay_way = 2, config = new { code_url = order.CodeUrl } }));

    public IResult PayStatus(string token, int orderId) =>
        WithOrder(token, orderId, order => Ok(new { pay_status = order.PaidAt is null ? 0 : 1 }));

    /// <summary>Takes the order as paid now. No route calls it: the stand-in takes no payment.</summary>
    public void MarkPaid(int orderId)
    {
        lock (_gate) _orders[orderId - 1].PaidAt = DateTimeOffset.UtcNow;
    }

    private IResult WithOrder(string token, int orderId, Func<PlanOrder, IResult> reply)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(token, out var user)) return Results.Unauthorized();
            var order = _orders.ElementAtOrDefault(orderId - 1);
            return order?.User == user ? reply(order) : Refused("订单不存在");
        }
    }
}

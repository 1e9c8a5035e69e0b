using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using PaiJuDaShi.Stubs;
using PaiJuDaShi.Windows;

namespace PaiJuDaShi.Tests;

/// <summary>The stand-in account server on 127.0.0.1, with AccountClient.Production pointed at it.</summary>
public sealed class AccountServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Concurrent because the callback runs on server request threads while tests read the codes.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _codes = new();
    private WebApplication? _app;
    private int _mobiles;

    public Accounts Accounts { get; }

    public AccountServerFixture() => Accounts = new Accounts((mobile, code) => _codes[mobile] = code);

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. After StartAsync, Urls holds the bound address,
        // which is why the variable is only set afterwards.
        _app = AccountServer.Create(["--urls", "http://127.0.0.1:0"], Accounts);
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("PAIJUDASHI_ACCOUNT_URL", _app.Urls.Single() + "/mobileapi/");
    }

    public Task DisposeAsync() => _app!.DisposeAsync().AsTask();

    internal static AccountClient Client => AccountClient.Production;

    /// <summary>
    /// Builds 11 ASCII digits, as SendCode requires; the first call gives 13900000001.
    /// </summary>
    internal string NewMobile() => $"139{Interlocked.Increment(ref _mobiles):D8}";

    /// <summary>Asks for a code, as the program does, and reads it off the stand-in's SMS.</summary>
    internal async Task<string> CodeFor(string mobile)
    {
        await Client.SendCodeAsync(mobile, default);
        return _codes[mobile];
    }

    internal async Task<AccountSession> Register()
    {
        var mobile = NewMobile();
        return await Client.LoginAsync(mobile, await CodeFor(mobile), true, default);
    }
}

public class AccountTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>
{
    private static AccountClient Client => AccountServerFixture.Client;

    [Fact]
    public async Task RegisterLoginAndLogout()
    {
        var mobile = server.NewMobile();
        var registered = await Client.LoginAsync(mobile, await server.CodeFor(mobile), true, default);
        // Logging in again opens a second session for the same user, with a new token.
        var session = await Client.LoginAsync(mobile, await server.CodeFor(mobile), false, default);
        Assert.Equal((registered.UserId, mobile), (session.UserId, session.Mobile));
        Assert.NotEqual(registered.Token, session.Token);

        // Logout drops only this token; the registration's session stays valid, as the last call
        // shows.
        await Client.LogoutAsync(session, default);
        var expired = await Assert.ThrowsAsync<AccountApiException>(() => Client.MembershipAsync(session, default));
        Assert.True(expired.Unauthorized);
        await Client.MembershipAsync(registered, default);
    }

    [Fact]
    public async Task ANewUserIsNoMember()
    {
        var membership = await Client.MembershipAsync(await server.Register(), default);
        Assert.Equal((false, "未开通会员"), (membership.Active, membership.Summary));
    }

    [Fact]
    public async Task AnOrderPaidMakesTheUserAMember()
    {
        var session = await server.Register();
        var plan = (await Client.PlansAsync(default)).First(plan => plan.Days == 90);
        var order = await Client.CreateOrderAsync(session, plan.Id, default);
        var prepay = await Client.PrepayAsync(session, order, default);
        Assert.StartsWith("weixin://wxpay/", prepay.CodeUrl);
        Assert.False(await Client.IsPaidAsync(session, order, default));

        // PaidAt becomes now, so the membership runs from now for 90 days.
        server.Accounts.MarkPaid(order);

        Assert.True(await Client.IsPaidAsync(session, order, default));
        var membership = await Client.MembershipAsync(session, default);
        Assert.True(membership.Active);
        Assert.Equal(plan.Name, membership.Plan);
        // The lower bound leaves about 2.4 hours of slack for the time between MarkPaid and this
        // check.
        Assert.InRange(membership.Expires!.Value, DateTimeOffset.UtcNow.AddDays(89.9), DateTimeOffset.UtcNow.AddDays(90));
    }

    [Fact]
    public async Task RefusalsCarryTheServersMessage()
    {
        var mobile = server.NewMobile();
        await server.CodeFor(mobile);
        // The code check comes before the registration check, so a wrong code is refused even on a
        // registration request.
        Assert.Equal("验证码错误", (await Assert.ThrowsAsync<AccountApiException>(() => Client.LoginAsync(mobile, "x", true, default))).Message);
        // A fresh code is needed because a failed attempt leaves the old one stored but unused; a
        // login on an unregistered mobile is then refused.
        Assert.Equal("该手机号未注册", (await Assert.ThrowsAsync<AccountApiException>(
            async () => await Client.LoginAsync(mobile, await server.CodeFor(mobile), false, default))).Message);

        var session = await server.Register();
        // Plan 99 does not exist; this is a refusal, not a 401.
        var missing = await Assert.ThrowsAsync<AccountApiException>(() => Client.CreateOrderAsync(session, 99, default));
        Assert.Equal(("套餐不存在", false), (missing.Message, missing.Unauthorized));
        var stranger = await server.Register();
        var order = await Client.CreateOrderAsync(session, 1, default);
        // Another user's order is reported exactly like a missing one.
        Assert.Equal("订单不存在", (await Assert.ThrowsAsync<AccountApiException>(() => Client.PrepayAsync(stranger, order, default))).Message);
        // Changing only the token gives an unknown session, so the server answers 401.
        Assert.True((await Assert.ThrowsAsync<AccountApiException>(
            () => Client.IsPaidAsync(session with { Token = "dropped" }, order, default))).Unauthorized);
    }
}

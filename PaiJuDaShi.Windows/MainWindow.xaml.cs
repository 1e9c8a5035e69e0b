/*
 * Every account request goes through Call, which reports failures in Status and returns default,
 * so callers test for null, false or zero instead of catching. AccountStore carries the shared
 * state: Current is the signed-in session and Pending is an order still awaiting payment. The
 * payment loop only runs while both are unchanged, so signing out or ordering again ends it.
 * Starting tracking pairs one WindowCapture with one OverlayWindow whose lifetimes are tied: the
 * capture ending closes the overlay, and closing the overlay disposes the capture.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using PaiJuDaShi.Core;
using QRCoder;

namespace PaiJuDaShi.Windows;

/// <summary>
/// Signs the user in, shows and sells the membership, and starts tracking the picked game window
/// into an overlay while the membership is active.
/// </summary>
internal partial class MainWindow
{
    /// <summary>
    /// Interval between IsPaid checks in the payment loop.
    /// </summary>
    private static readonly TimeSpan PayPoll = TimeSpan.FromSeconds(3);
    private readonly AccountClient _client;
    private readonly AccountStore _store;
    private Membership _membership;
    private OverlayWindow _overlay;

    public MainWindow(AccountClient client, AccountStore store) {
        _client = client;
        _store = store;
        InitializeComponent();
        Variants.ItemsSource = Variant.All;
        Variants.SelectedIndex = 0;
        GameWindows.ItemsSource = NativeWindows.List();
        ShowAccount();
        // Plans load first, then membership, and only then is a pending order resumed, since a
        // confirmed payment reloads the membership.
        Loaded += async (_, _) => {
            Plans.ItemsSource = await Call(_client.PlansAsync);
            await LoadMembershipAsync();
            // An order left pending at the last start is waited for again.
            if (_store.Pending is { } order) await WaitForPaymentAsync(order);
        };
        // Closing the overlay runs its Closed handler, which disposes the running capture.
        Closed += (_, _) => _overlay?.Close();
    }

    private void ShowAccount() {
        var session = _store.Current;
        AccountText.Text = session is null ? "未登录" : "已登录 " + session.Mobile;
        SignIn.Visibility = session is null ? Visibility.Visible : Visibility.Collapsed;
        SignOut.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs one account call. A failure shows its message and gives the default; an expired login
    /// also signs the user out.
    /// </summary>
    private async Task<T> Call<T>(Func<CancellationToken, Task<T>> call) {
        try {
            Status.Text = "";
            // With CancellationToken.None, a TaskCanceledException caught below cannot come from
            // this token.
            return await call(CancellationToken.None);
        } catch (AccountApiException e) {
            Status.Text = e.Message;
            if (e.Unauthorized) ForgetSession();
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) {
            Status.Text = "服务暂不可用，请稍后重试";
        }
        // The default is null for sessions and records, false for bool and 0 for int, which is
        // what each caller checks for.
        return default;
    }

    private async void SendCodeClick(object sender, RoutedEventArgs e) {
        // Returning true lets a success be told apart from the false default that a failure gives.
        if (await Call(async token => { await _client.SendCodeAsync(Mobile.Text.Trim(), token); return true; }))
            Status.Text = "验证码已发送";
    }

    private async void LoginClick(object sender, RoutedEventArgs e) => await SignInAsync(false);
    private async void RegisterClick(object sender, RoutedEventArgs e) => await SignInAsync(true);

    private async Task SignInAsync(bool register) {
        if (await Call(token => _client.LoginAsync(Mobile.Text.Trim(), Code.Text.Trim(), register, token)) is not { } session) return;
        _store.Set(session);
        ShowAccount();
        await LoadMembershipAsync();
    }

    private async void LogoutClick(object sender, RoutedEventArgs e) {
        if (_store.Current is { } session) await Call(async token => { await _client.LogoutAsync(session, token); return true; });
        // Signing out here holds even when the service could not be told.
        ForgetSession();
    }

    private void ForgetSession() {
        _store.Set(null);
        ShowAccount();
        _membership = null;
        MembershipText.Text = "";
    }

    private async Task LoadMembershipAsync() {
        // With no session, no request is sent and the membership is cleared.
        _membership = _store.Current is { } session ? await Call(token => _client.MembershipAsync(session, token)) : null;
        MembershipText.Text = _membership?.Summary ?? "";
    }

    private async void BuyClick(object sender, RoutedEventArgs e) {
        if (_store.Current is not { } session || Plans.SelectedItem is not MembershipPlan plan) return;
        var order = await Call(token => _client.CreateOrderAsync(session, plan.Id, token));
        // A failed call gives 0, so nothing is stored or polled.
        if (order <= 0) return;
        // Stored before waiting so a restart can resume it, and so any earlier wait loop sees
        // Pending change and stops.
        _store.SetPending(order);
        await WaitForPaymentAsync(order);
    }

    /// <summary>
    /// Shows the order's WeChat pay code and asks every few seconds whether it is paid, until it
    /// is, or the user signs out or orders again.
    /// </summary>
    private async Task WaitForPaymentAsync(int order) {
        if (_store.Current is not { } session || await Call(token => _client.PrepayAsync(session, order, token)) is not { } prepay) return;
        PayCode.Source = prepay.CodeUrl is null ? null : QrImage(prepay.CodeUrl);
        PayText.Text = "请用微信扫码支付";
        // Signing out sets Current to null, and a new order replaces Pending; either one ends the
        // loop.
        while (_store.Current == session && _store.Pending == order) {
            await Task.Delay(PayPoll);
            // The checks are repeated after the delay because the state may have changed while
            // waiting. A failed IsPaid call gives false and simply polls again; once paid,
            // clearing Pending ends the loop.
            if (_store.Current != session || _store.Pending != order || !await Call(token => _client.IsPaidAsync(session, order, token))) continue;
            _store.SetPending(null);
            await LoadMembershipAsync();
        }
        PayCode.Source = null;
        PayText.Text = "";
    }

    /// <summary>
    /// Renders a PNG QR code at 6 pixels per module. OnLoad reads the stream during EndInit, and
    /// Freeze makes the image immutable so it can be shared across threads.
    /// </summary>
    private static BitmapImage QrImage(string text) {
        using var data = QRCodeGenerator.GenerateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(6));
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void RefreshClick(object sender, RoutedEventArgs e) => GameWindows.ItemsSource = NativeWindows.List();

    private void StartClick(object sender, RoutedEventArgs e) {
        // Tracking is for members only.
        if (_membership is not { Active: true }) { TrackStatus.Text = "开通会员后才能记牌"; return; }
        if (!WindowCapture.IsSupported) { TrackStatus.Text = "此系统不支持窗口采集"; return; }
        if (GameWindows.SelectedItem is not WindowChoice choice || Variants.SelectedItem is not Variant variant) { TrackStatus.Text = "请选择游戏窗口和玩法"; return; }
        // The old overlay's Closed handler disposes its capture and clears _overlay, which is
        // reassigned below.
        _overlay?.Close();
        WindowCapture capture;
        try { capture = new WindowCapture(choice, variant); }
        catch (Exception error) { TrackStatus.Text = error.Message; return; }
        var overlay = new OverlayWindow();
        overlay.Render(capture.Initial);
        // InvokeAsync runs these handlers on the window's thread, whatever thread raises the
        // capture events.
        capture.Updated += (_, update) => Dispatcher.InvokeAsync(() => {
            overlay.Render(update.State);
            TrackStatus.Text = update.HasTable ? "记牌中" : "未看到牌桌";
        });
        capture.Ended += (_, message) => Dispatcher.InvokeAsync(() => { TrackStatus.Text = message; overlay.Close(); });
        // The equality check stops an older overlay that closes late from clearing the reference
        // to a newer one.
        overlay.Closed += (_, _) => { capture.Dispose(); if (_overlay == overlay) _overlay = null; };
        _overlay = overlay;
        overlay.Show();
        TrackStatus.Text = "记牌中";
        // All handlers are attached before Start, so the first updates already have somewhere to
        // go.
        capture.Start();
    }
}

/*
 * Captures frames of a chosen window through Windows Graphics Capture on a Direct3D 11 device,
 * copies the window's client area into memory, and feeds it to a Tracker whose events update a
 * Ledger. After Start, a timer calls PollCapture every 125 ms; each tick takes the newest pending
 * frame, recreates the pool when the window size changes, and raises Updated when the ledger
 * changes or table presence flips. Ended is raised when capture fails or the window closes. Frame
 * and state work happens under _gate, and events are raised only after that lock is released.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using PaiJuDaShi.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace PaiJuDaShi.Windows;

/// <summary>
/// State is the ledger snapshot after sampling; HasTable says whether the tracker currently sees a
/// table.
/// </summary>
internal sealed record CaptureUpdate(Snapshot State, bool HasTable);

internal sealed class WindowCapture : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(125);
    private const DirectXPixelFormat PixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    private readonly WindowChoice _source;
    private readonly GraphicsCaptureItem _item;
    private readonly Tracker _tracker;
    private readonly Ledger _ledger;
    private ID3D11Device _native;
    private ID3D11DeviceContext _context;
    private IDirect3DDevice _device;
    private Direct3D11CaptureFramePool _pool;
    private GraphicsCaptureSession _session;
    private Timer _timer;
    private ID3D11Texture2D _staging;
    /// <summary>
    /// Serializes polling, window-close handling and disposal; _disposed and _closed are only read
    /// and set while it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();
    private SizeInt32 _size;
    /// <summary>
    /// Reused pixel buffer, reallocated only when width × height of the client area changes.
    /// </summary>
    private int[] _pixels = [];
    private PixelFrame _latestFrame;
    private bool _disposed, _closed, _hasTable;

    public event Action<WindowCapture, CaptureUpdate> Updated;
    public event Action<WindowCapture, string> Ended;
    public Snapshot Initial => _ledger.State;
    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    public WindowCapture(WindowChoice source, Variant variant) {
        _source = source;
        _tracker = new(variant);
        _ledger = new(variant);
        // These checks run before any device object exists, so failing them needs no cleanup.
        if (!NativeWindows.IsUsable(source.Handle)) throw new InvalidOperationException("所选窗口已关闭或最小化。");
        _item = CaptureInterop.CreateItem(source.Handle);
        _size = _item.Size;
        if (_size.Width <= 0 || _size.Height <= 0) throw new InvalidOperationException("所选窗口没有可采集的画面。");
        // If any device or session step throws, Dispose releases whatever was already created
        // before the exception is rethrown.
        try {
            _native = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_0]);
            _context = _native.ImmediateContext;
            _device = CaptureInterop.Wrap(_native);
            // A free-threaded pool with two buffers, so frames can be fetched from the timer
            // thread.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, PixelFormat, 2, _size);
            _session = _pool.CreateCaptureSession(_item);
            // The cursor is hidden only where the running system exposes this property.
            if (ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled"))
                _session.IsCursorCaptureEnabled = false;
            _item.Closed += ItemClosed;
        } catch { Dispose(); throw; }
    }

    /// <summary>
    /// The first poll runs immediately, then once per SampleInterval; the stopwatch gives the
    /// tracker elapsed time in seconds.
    /// </summary>
    public void Start() { _clock.Start(); _session.StartCapture(); _timer = new Timer(PollCapture, null, TimeSpan.Zero, SampleInterval); }

    private void PollCapture(object _) {
        CaptureUpdate update = null;
        string terminalError = null;
        // A tick that finds the lock held is skipped rather than queued, so slow frames do not
        // stack up timer callbacks.
        if (!Monitor.TryEnter(_gate)) return;
        try {
            if (_disposed || _closed) return;
            try {
                SizeInt32? changedSize = null;
                var frame = TakeNewestFrame(_pool);
                using (frame) {
                    // An unusable window drops the cached frame, which makes SampleLatest report
                    // the table as gone.
                    if (!NativeWindows.IsUsable(_source.Handle)) _latestFrame = null;
                    else if (frame is not null) {
                        // A size change skips copying this frame; the pool is recreated only after
                        // the frame has been disposed.
                        var size = frame.ContentSize;
                        if (size.Width <= 0 || size.Height <= 0) _latestFrame = null;
                        else if (size.Width != _size.Width || size.Height != _size.Height) changedSize = size;
                        else {
                            using var desktopTexture = CaptureInterop.GetTexture(frame.Surface);
                            _latestFrame = CopyFrame(desktopTexture);
                        }
                    }
                }
                // Clearing _staging and _latestFrame makes CopyFrame rebuild staging at the new
                // size, and this tick reports no table if one was shown.
                if (changedSize is { } newSize) {
                    _size = newSize; _staging?.Dispose(); _staging = null; _latestFrame = null;
                    _pool.Recreate(_device, PixelFormat, 2, _size);
                }
                update = SampleLatest();
            } catch (Exception e) {
                // Any capture failure is terminal: later ticks return early, and the HRESULT is
                // reported in hexadecimal.
                _closed = true; terminalError = $"游戏窗口采集中断（0x{e.HResult:X8}）";
            }
        } finally { Monitor.Exit(_gate); }
        // Events are raised outside the lock so handlers do not run while _gate is held.
        if (terminalError is not null) Ended?.Invoke(this, terminalError);
        else if (update is not null) Updated?.Invoke(this, update);
    }

    /// <summary>
    /// Fetches at most two frames: if a second is queued, the first is disposed and the second
    /// returned, which with a two-buffer pool yields the newest frame.
    /// </summary>
    private static Direct3D11CaptureFrame TakeNewestFrame(Direct3D11CaptureFramePool pool) {
        var frame = pool.TryGetNextFrame();
        if (frame is null) return null;
        // If the second fetch throws, the first frame is disposed before rethrowing.
        try {
            var newer = pool.TryGetNextFrame();
            if (newer is null) return frame;
            frame.Dispose();
            return newer;
        } catch { frame.Dispose(); throw; }
    }

    /// <summary>
    /// With no frame, reports once that the table disappeared and then returns null; otherwise
    /// every tracker event is applied, and a result is returned only if the ledger changed or table
    /// presence flipped. A frame with no events while a table is still seen returns null.
    /// </summary>
    private CaptureUpdate SampleLatest() {
        var frame = _latestFrame;
        if (frame is null) {
            if (!_hasTable) return null;
            _hasTable = false;
            return new(_ledger.State, false);
        }
        var changed = false;
        foreach (var trackingEvent in _tracker.Read(frame, _clock.Elapsed.TotalSeconds)) changed |= _ledger.Apply(trackingEvent);
        if (!changed && _hasTable == _tracker.HasTable) return null;
        _hasTable = _tracker.HasTable;
        return new(_ledger.State, _hasTable);
    }

    private unsafe PixelFrame CopyFrame(ID3D11Texture2D texture) {
        var description = texture.Description;
        // A texture smaller than the capture size or in another format yields null, so this tick
        // has no frame.
        if (description.Width < _size.Width || description.Height < _size.Height || description.Format != Format.B8G8R8A8_UNorm) return null;
        // The staging texture is reused and recreated only when the captured texture's dimensions
        // differ from it.
        if (_staging is null || _staging.Description.Width != description.Width || _staging.Description.Height != description.Height) {
            _staging?.Dispose();
            _staging = null;
            // Staging usage with CPU read access is what allows the copy to be mapped for reading.
            description.Usage = ResourceUsage.Staging; description.BindFlags = BindFlags.None;
            description.CPUAccessFlags = CpuAccessFlags.Read; description.MiscFlags = ResourceOptionFlags.None;
            _staging = _native.CreateTexture2D(description);
        }
        _context.CopyResource(_staging, texture);
        _context.Map(_staging, 0, MapMode.Read, MapFlags.None, out var mapped).CheckError();
        // Unmap runs even if the copy throws.
        try {
            // Only the client rectangle from FrameClient is copied; rows advance by RowPitch,
            // which can exceed width × 4 bytes, and x is offset by 4 bytes per BGRA pixel.
            var (x, y, width, height) = NativeWindows.FrameClient(_source.Handle, _size.Width, _size.Height);
            if (_pixels.Length != width * height) _pixels = new int[width * height];
            var source = (byte*)(mapped.DataPointer + y * (nint)mapped.RowPitch) + x * 4;
            for (var row = 0; row < height; row++)
                new ReadOnlySpan<int>(source + row * (nint)mapped.RowPitch, width).CopyTo(_pixels.AsSpan(row * width, width));
            return new(width, height, _pixels);
        } finally { _context.Unmap(_staging, 0); }
    }

    private void ItemClosed(GraphicsCaptureItem sender, object args) {
        // Setting _closed under the lock stops further polls, and the flag check lets only the
        // first close or failure be reported.
        lock (_gate) { if (_disposed || _closed) return; _closed = true; }
        Ended?.Invoke(this, "游戏窗口已关闭");
    }

    public void Dispose() {
        // Repeated calls return immediately; taking the lock means a running poll finishes first.
        lock (_gate) { if (_disposed) return; _disposed = true; }
        _item.Closed -= ItemClosed;
        // Releases objects in reverse order of creation, starting with the timer so no further
        // ticks are scheduled.
        _timer?.Dispose(); _session?.Dispose(); _pool?.Dispose(); _staging?.Dispose();
        (_device as IDisposable)?.Dispose(); _context?.Dispose(); _native?.Dispose();
    }
}

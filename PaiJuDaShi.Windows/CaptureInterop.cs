/*
 * Bridges Windows.Graphics.Capture and the Vortice Direct3D 11 wrappers through COM interop, in
 * both directions: window handle to capture item, Direct3D device to WinRT device, and captured
 * surface back to texture. The two WinRT conversions receive a raw pointer that carries its own
 * reference. They let the projection wrap it in FromAbi, then release that reference in finally,
 * so nothing leaks even if wrapping throws.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;

namespace PaiJuDaShi.Windows;

/// Joins Windows.Graphics.Capture's WinRT objects to the Vortice Direct3D 11 objects.
internal static class CaptureInterop
{
    private static readonly Guid GraphicsCaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// With InterfaceIsIUnknown, the methods map to vtable slots in the order they are declared, so
    /// this order must match the native interface.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// Without PreserveSig, a failing HRESULT is thrown as an exception, and the returned value
        /// is the native out pointer.
        /// </summary>
        IntPtr CreateForWindow(IntPtr window, in Guid id);
        IntPtr CreateForMonitor(IntPtr monitor, in Guid id);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(in Guid id);
    }

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr device, out IntPtr graphicsDevice);

    /// <summary>A capture item for one top-level window.</summary>
    public static GraphicsCaptureItem CreateItem(IntPtr handle)
    {
        var pointer = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>().CreateForWindow(handle, GraphicsCaptureItemId);
        try { return GraphicsCaptureItem.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
    }

    /// <summary>The WinRT device over a Direct3D 11 device, for the capture's frame pool.</summary>
    public static IDirect3DDevice Wrap(ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        // The HRESULT is checked before the pointer is used, so a failure never reaches FromAbi
        // with an unset pointer.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var pointer));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
    }

    /// <summary>The Direct3D 11 texture behind a captured frame's surface.</summary>
    public static ID3D11Texture2D GetTexture(IDirect3DSurface surface) =>
        new(surface.As<IDirect3DDxgiInterfaceAccess>().GetInterface(typeof(ID3D11Texture2D).GUID));
}

/*
 * Reads each Direct3D 9 adapter's name, its X8R8G8B8 display modes and the depth formats that suit
 * its current desktop format, by calling IDirect3D9 methods through raw vtable slots. The
 * constructor creates the interface and keeps its pointer in _d3d. EnumerateAdapters reads through
 * that pointer. Dispose releases it and clears it, so EnumerateAdapters must be called before
 * Dispose, and a second Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IrisEngSettings;

/// <summary>
/// The screens as Direct3D 9 sees them, through d3d9.dll and the IDirect3D9 vtable. Windows only.
/// </summary>
public sealed unsafe class Direct3D9Backend : IDisplayBackend
{
    private const uint SdkVersion = 32;
    private const int FormatX8R8G8B8 = 22;
    private const int DeviceHal = 1;
    private const uint UsageDepthStencil = 2;
    private const int ResourceSurface = 1;
    // D3DADAPTER_IDENTIFIER9: Driver[512], Description[512], and the rest.
    private const int IdentifierSize = 1104;
    private const int DescriptionAt = 512;

    /// <summary>
    /// Each adapter keeps only the candidates that pass both device checks, and keeps them in this
    /// order.
    /// </summary>
    private static readonly DepthFormat[] DepthCandidates =
    {
        new(75, "D24S8 (24-bit depth, 8-bit stencil)"),
        new(77, "D24X8 (24-bit depth)"),
        new(80, "D16 (16-bit depth)"),
        new(71, "D32 (32-bit depth)"),
    };

    private IntPtr _d3d;

    [DllImport("d3d9.dll")]
    private static extern IntPtr Direct3DCreate9(uint sdkVersion);

    public Direct3D9Backend()
    {
        _d3d = Direct3DCreate9(SdkVersion);
        if (_d3d == IntPtr.Zero)
            throw new InvalidOperationException("Direct3DCreate9 failed.");
    }

    public string Name => "Direct3D 9";
    public bool HasDepthFormats => true;
    public bool HasModeIndex => true;

    /// <summary>
    /// The COM object's first pointer-sized word points at its table of method pointers, and slot
    /// indexes into that table.
    /// </summary>
    private void* Method(int slot) => (*(void***)_d3d)[slot];

    public List<Adapter> EnumerateAdapters()
    {
        // Each method is called stdcall with the interface pointer as its first argument, as COM
        // requires. Every one except the two count methods returns an HRESULT, where 0 or more
        // means success.
        var getAdapterCount = (delegate* unmanaged[Stdcall]<IntPtr, uint>)Method(4);
        var getAdapterIdentifier = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, byte*, int>)Method(5);
        var getAdapterModeCount = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, uint>)Method(6);
        var enumAdapterModes = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, uint, uint*, int>)Method(7);
        var getAdapterDisplayMode = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint*, int>)Method(8);
        var checkDeviceFormat = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, int, uint, int, int, int>)Method(10);
        var checkDepthStencilMatch = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, int, int, int, int>)Method(12);

        // Both buffers are allocated once and reused for every adapter. mode is filled by each
        // enumerated mode and afterwards by the desktop mode.
        byte* identifier = stackalloc byte[IdentifierSize];
        // D3DDISPLAYMODE: Width, Height, RefreshRate, Format.
        uint* mode = stackalloc uint[4];
        var adapters = new List<Adapter>();
        uint count = getAdapterCount(_d3d);
        for (uint a = 0; a < count; a++)
        {
            // If the identifier call fails, the adapter is kept with an empty name rather than
            // skipped. The description is read as an ANSI string starting DescriptionAt bytes in.
            string name = getAdapterIdentifier(_d3d, a, 0, identifier) >= 0
                ? Marshal.PtrToStringAnsi((IntPtr)(identifier + DescriptionAt)) ?? ""
                : "";

            var modes = new List<DisplayMode>();
            uint modeCount = getAdapterModeCount(_d3d, a, FormatX8R8G8B8);
            // A mode whose enumeration fails is skipped, but Index stays the loop counter i, so
            // stored indexes keep the renderer's own numbering even where gaps appear.
            for (uint i = 0; i < modeCount; i++)
                if (enumAdapterModes(_d3d, a, FormatX8R8G8B8, i, mode) >= 0)
                    modes.Add(new DisplayMode
                    {
                        Index = (int)i,
                        Width = (int)mode[0],
                        Height = (int)mode[1],
                        RefreshRate = (int)mode[2]
                    });

            // Depth formats are checked against the format the desktop runs in now.
            var depths = new List<DepthFormat>();
            // If the desktop mode can't be read, the adapter gets an empty depth list.
            if (getAdapterDisplayMode(_d3d, a, mode) >= 0)
            {
                // mode[3] is the Format field. It is passed as both the adapter format and the
                // render-target format in the match check.
                int desktop = (int)mode[3];
                foreach (DepthFormat f in DepthCandidates)
                    if (checkDeviceFormat(_d3d, a, DeviceHal, desktop, UsageDepthStencil, ResourceSurface, (int)f.Value) >= 0
                        && checkDepthStencilMatch(_d3d, a, DeviceHal, desktop, desktop, (int)f.Value) >= 0)
                        depths.Add(f);
            }

            // The ordinal is the same adapter number the calls above were made with.
            adapters.Add(new Adapter((int)a, name, modes, depths));
        }
        return adapters;
    }

    public void Dispose()
    {
        // A zero pointer means the interface was already released. Slot 2 is IUnknown's Release,
        // and clearing the pointer afterwards makes repeat calls return here.
        if (_d3d == IntPtr.Zero)
            return;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Method(2))(_d3d);
        _d3d = IntPtr.Zero;
    }
}

using System;
using System.Collections.Generic;

namespace IrisEngSettings;

/// <summary>One resolution a screen offers. Index is the renderer's own number for it.</summary>
public sealed class DisplayMode
{
    public int Index { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int RefreshRate { get; init; }

    public override string ToString() =>
        RefreshRate > 0 ? $"{Width} x {Height}, {RefreshRate} Hz" : $"{Width} x {Height}";
}

/// <summary>A depth and stencil format. Value is its D3DFORMAT number, written as zbuffer.</summary>
public sealed class DepthFormat
{
    public DepthFormat(uint value, string name)
    {
        Value = value;
        Name = name;
    }

    public uint Value { get; }
    public string Name { get; }

    public override string ToString() => Name;
}

/// <summary>A screen as one renderer counts and names it.</summary>
public sealed class Adapter
{
    public Adapter(int ordinal, string name, List<DisplayMode> modes, List<DepthFormat> depthFormats)
    {
        Ordinal = ordinal;
        Name = name;
        Modes = modes;
        DepthFormats = depthFormats;
    }

    public int Ordinal { get; }
    public string Name { get; }
    public List<DisplayMode> Modes { get; }
    public List<DepthFormat> DepthFormats { get; }

    public override string ToString() => Name;
}

/// <summary>What one renderer can say about the screens. Made for one reading, then disposed.</summary>
public interface IDisplayBackend : IDisposable
{
    string Name { get; }
    bool HasDepthFormats { get; }
    bool HasModeIndex { get; }
    List<Adapter> EnumerateAdapters();
}

/// <summary>A renderer the game can draw through, and the backend that reads its screens.</summary>
public sealed class RendererChoice
{
    public static readonly RendererChoice Direct3D9 = new("Direct3D 9", "d3d9", () => new Direct3D9Backend());
    public static readonly RendererChoice OpenGL = new("OpenGL", "opengl", () => new OpenGlBackend());

    private readonly Func<IDisplayBackend> _make;

    private RendererChoice(string name, string key, Func<IDisplayBackend> make)
    {
        Name = name;
        Key = key;
        _make = make;
    }

    public string Name { get; }

    /// <summary>What settings.ini stores as render.backend.</summary>
    public string Key { get; }

    public IDisplayBackend MakeBackend() => _make();

    /// <summary>Direct3D 9 is Windows only.</summary>
    public static List<RendererChoice> Available() =>
        OperatingSystem.IsWindows() ? new() { Direct3D9, OpenGL } : new() { OpenGL };

    public static RendererChoice? FromIni(string? key) =>
        string.Equals(key, Direct3D9.Key, StringComparison.OrdinalIgnoreCase) ? Direct3D9
        : string.Equals(key, OpenGL.Key, StringComparison.OrdinalIgnoreCase) ? OpenGL
        : null;

    public override string ToString() => Name;
}

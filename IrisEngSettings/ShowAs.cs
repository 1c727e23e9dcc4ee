using System.Collections.Generic;

namespace IrisEngSettings;

/// <summary>
/// How the game takes the screen. There are only these three, so they are compared by reference.
/// </summary>
public sealed class ShowAs
{
    public static readonly ShowAs BorderlessFullscreen = new("Borderless fullscreen", 0, 1);
    public static readonly ShowAs ExclusiveFullscreen = new("Exclusive fullscreen", 0, 0);
    public static readonly ShowAs InAWindow = new("Windowed", 1, 0);

    private readonly string _name;

    private ShowAs(string name, int windowed, int borderless)
    {
        _name = name;
        Windowed = windowed;
        Borderless = borderless;
    }

    /// <summary>The windowed and borderless values settings.ini stores, each 0 or 1.</summary>
    public int Windowed { get; }
    public int Borderless { get; }

    public static List<ShowAs> All() => new() { BorderlessFullscreen, ExclusiveFullscreen, InAWindow };

    /// <summary>
    /// Windowed wins over borderless; only an explicit borderless 0 asks for exclusive
    /// fullscreen, so a file that says neither gets the default.
    /// </summary>
    public static ShowAs FromIni(int? windowed, int? borderless)
    {
        if (windowed != null && windowed != 0)
            return InAWindow;
        return borderless == 0 ? ExclusiveFullscreen : BorderlessFullscreen;
    }

    public override string ToString() => _name;
}

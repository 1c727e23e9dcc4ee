using System;
using System.Collections.Generic;
using SDL;
using static SDL.SDL3;

namespace IrisEngSettings;

/// <summary>
/// The screens as the OpenGL renderer sees them, through SDL's video subsystem. SDL has no
/// depth formats to offer and no mode index of its own, so modes are matched by size.
/// </summary>
public sealed class OpenGlBackend : IDisplayBackend
{
    public OpenGlBackend()
    {
        if (!SDL_InitSubSystem(SDL_InitFlags.SDL_INIT_VIDEO))
            throw new InvalidOperationException(SDL_GetError());
    }

    public string Name => "OpenGL";
    public bool HasDepthFormats => false;
    public bool HasModeIndex => false;

    public List<Adapter> EnumerateAdapters()
    {
        var adapters = new List<Adapter>();
        using SDLArray<SDL_DisplayID>? displays = SDL_GetDisplays();
        if (displays == null)
            throw new InvalidOperationException(SDL_GetError());

        for (int d = 0; d < displays.Count; d++)
        {
            var modes = new List<DisplayMode>();
            using SDLPointerArray<SDL_DisplayMode>? list = SDL_GetFullscreenDisplayModes(displays[d]);
            for (int i = 0; list != null && i < list.Count; i++)
            {
                SDL_DisplayMode m = list[i];
                modes.Add(new DisplayMode
                {
                    Index = i,
                    Width = m.w,
                    Height = m.h,
                    RefreshRate = (int)MathF.Round(m.refresh_rate)
                });
            }
            adapters.Add(new Adapter(d, SDL_GetDisplayName(displays[d]) ?? "", modes, new List<DepthFormat>()));
        }
        return adapters;
    }

    public void Dispose() => SDL_QuitSubSystem(SDL_InitFlags.SDL_INIT_VIDEO);
}

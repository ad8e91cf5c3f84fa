using System;

namespace SDL2
{
    /// <summary>
    /// Adds to the SDL bindings the platform check that BelriTia and the program branch on.
    /// </summary>
    public static class SDLExtensions
    {
        extension(SDL)
        {
            public static bool IsRunningOnWindows => OperatingSystem.IsWindows();
        }
    }
}

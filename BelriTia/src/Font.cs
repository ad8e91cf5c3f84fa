/*
 * Wraps an SDL_ttf font opened from a file at a given point size. The font is closed on Dispose,
 * and Utils.FontCount keeps a running count of fonts opened but not yet disposed.
 */
using System;
using SDL2;
using log4net;

namespace BelriTia
{
    public class Font : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Font));

        public IntPtr Handle { get; init; }

        public Font(string fileName, int ptSize)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Loading font [FileName:" + fileName + "]");
            }

            // SDL_ttf returns a null pointer when the file can't be loaded; the handle is stored
            // as is and the count still rises.
            Handle = SDL_ttf.TTF_OpenFont(fileName, ptSize);

            Utils.FontCount++;
        }

        public void Dispose()
        {
            SDL_ttf.TTF_CloseFont(Handle);

            Utils.FontCount--;
        }
    }
}

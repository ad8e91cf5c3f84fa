/*
 * Wraps a native SDL surface pointer and copies its header struct once at construction, so Width
 * and Height read from that copy. Dispose frees the surface, and Utils.SurfaceCount keeps a count
 * of live surfaces.
 */
using System;
using System.Runtime.InteropServices;
using SDL2;
using log4net;

namespace BelriTia
{
    public class Surface : IDisposable
    {
        public IntPtr Handle { get; private set; }

        public int Width => surfaceInfo.w;

        public int Height => surfaceInfo.h;

        private SDL.SDL_Surface surfaceInfo;

        private bool isDisposed;

        public Surface(IntPtr handle) 
        {
            Handle = handle;
            surfaceInfo = Marshal.PtrToStructure<SDL.SDL_Surface>(handle);

            Utils.SurfaceCount++;
        }

        public void Dispose() 
        {
            if (isDisposed)
            {
                return;
            }

            SDL.SDL_FreeSurface(Handle);
            Handle = IntPtr.Zero;

            // Resetting the copy makes Width and Height read 0 after disposal.
            surfaceInfo = new SDL.SDL_Surface();

            Utils.SurfaceCount--;

            isDisposed = true;
        }
    }
}

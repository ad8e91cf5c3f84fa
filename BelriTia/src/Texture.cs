/*
 * Wraps an SDL surface, either loaded from a BMP path or supplied by a caller such as Text, and
 * draws it on its window's renderer. Each Render converts the surface into a temporary GPU
 * texture, applies an alpha taken from Opacity, copies the whole surface scaled into
 * TargetRectangle, and destroys the texture in a finally block, so no GPU texture outlives the
 * call. The Opacity, TargetRectangle and Visible setters invalidate the window so the next frame
 * redraws. A load failure is only logged, while a render failure throws.
 */
using System;
using SDL2;
using log4net;
using System.Drawing;

namespace BelriTia
{
    /// <summary>
    /// Holds a surface and converts it to a GPU texture on every Render, drawing it scaled into
    /// TargetRectangle.
    /// </summary>
    public class Texture : IElement, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Texture));

        private Window window;

        private Surface surface;

        private Rectangle targetRectangle;

        /// <summary>
        /// Starts fully opaque; Render turns it into an SDL alpha byte.
        /// </summary>
        private double opacity = 1.0;
        
        private bool visible = true;

        private bool isDisposed;

        public bool IsDisposed => isDisposed;

        /// <summary>
        /// Set only by the path constructor; it stays null for textures built from a surface.
        /// </summary>
        public string Filepath { get; }

        public double Opacity 
        { 
            get => opacity;
            set 
            {
                opacity = value;

                window.Invalidate();
            }
        }

        public Rectangle TargetRectangle
        {
            get => targetRectangle;
            set
            {
                targetRectangle = value;

                window.Invalidate();
            }
        }

        /// <summary>
        /// These read the surface directly, so they need a non-null surface; Render checks for one
        /// before using them.
        /// </summary>
        public int SurfaceWidth => surface.Width;
        public int SurfaceHeight => surface.Height;

        public bool Visible 
        { 
            get => visible;
            set 
            {
                visible = value;

                window.Invalidate();
            }
        }
 
        public Texture(Window window, string bitmapFilePath)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug($"Loading image [BitmapFilePath:{bitmapFilePath}]");
            }

            Filepath = bitmapFilePath;

            // SDL_LoadBMP reads BMP files only.
            IntPtr surfaceHandle = SDL.SDL_LoadBMP(bitmapFilePath);
            if (surfaceHandle == IntPtr.Zero)
            {
                log.Error($"Failed to load image [BitmapFilePath:{bitmapFilePath}][Error:{SDL.SDL_GetError()}]");
                // On load failure the texture has no window or surface, so Render draws nothing;
                // Invalidate from the setters would then fail on the null window.
                return;
            }

            Initialise(window, new Surface(surfaceHandle));
        }

        public Texture(Window window, Surface surface)
        {
            Initialise(window, surface);
        }

        /// <summary>
        /// Shared by both constructors; the path constructor calls it only after the load succeeds.
        /// </summary>
        private void Initialise(Window window, Surface surface)
        {
            this.window = window;
            this.surface = surface;
        }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            // Disposes the surface it was given, including one passed in by Text.
            surface?.Dispose();
            surface = null;

            isDisposed = true;
        }

        public void Update()
        {
            
        }

        public void Render()
        {
            // Skips drawing when the texture is hidden, disposed, never loaded, or holds a surface
            // whose native handle is zero.
            if (!Visible || surface == null || surface.Handle == IntPtr.Zero)
            {
                return;
            }

            // Convert surface into texture
            IntPtr textureHandle = SDL.SDL_CreateTextureFromSurface(window.RendererHandle, surface.Handle);
            // A failure here throws out of Render. Window.Render catches and retries only
            // InvalidOperationException, so this exception reaches Window.Render's caller.
            if (textureHandle == IntPtr.Zero)
            {
                throw new Exception($"Failed to create texture [Error:{SDL.SDL_GetError()}]");
            }

            // The finally block destroys the temporary texture even when setting the alpha or
            // copying throws, so each Render that gets this far creates and frees exactly one
            // texture.
            try
            {
                // An opacity of exactly 1.0 fails the range test below and keeps this value at
                // 255.
                byte alpha = 255;
                // Out-of-range opacity, above 1 or below 0, draws fully opaque; 0.5 gives alpha
                // 127.
                if (opacity < 1.0 && opacity >= 0.0)
                {
                    alpha = (byte)(opacity * 255);
                }

                if (SDL.SDL_SetTextureAlphaMod(textureHandle, alpha) < 0)
                {
                    throw new Exception($"Error setting alpha mod [DisplayIndex:{window.DisplayIndex}][Error:{SDL.SDL_GetError()}]");
                }

                // Location
                var sourceRectangle = new SDL.SDL_Rect
                {
                    x = 0,
                    y = 0,
                    w = SurfaceWidth,
                    h = SurfaceHeight
                };

                // The source is the whole surface and the destination is TargetRectangle, so SDL
                // scales the image: a 200x50 surface drawn into a 400x100 target appears twice as
                // large. Until it is set, TargetRectangle is the empty 0-by-0 rectangle at the
                // origin.
                var destinationRectangle = new SDL.SDL_Rect
                {
                    x = targetRectangle.X,
                    y = targetRectangle.Y,
                    w = targetRectangle.Width,
                    h = targetRectangle.Height
                };

                // Copy to window
                if (SDL.SDL_RenderCopy(window.RendererHandle, textureHandle, ref sourceRectangle, ref destinationRectangle) < 0)
                {
                    throw new Exception($"Failed to render texture [DisplayIndex:{window.DisplayIndex}][Error:{SDL.SDL_GetError()}]");
                }
            }
            finally
            {
                // Dispose of the converted texture
                SDL.SDL_DestroyTexture(textureHandle);
            }
        }
    }
}

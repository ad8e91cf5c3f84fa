/*
 * Owns an SDL window and renderer covering one display, plus the list of elements drawn on it. The
 * caller drives it in two steps. Update updates each live element, drops disposed ones, and
 * reports through its ref flag whether a redraw was requested. Render then clears to the
 * background colour, draws the elements in list order and presents the frame. Invalidate only sets
 * a flag that the next Update passes out and clears. If any construction step fails, it logs and
 * returns early, leaving IsValid false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using SDL2;
using log4net;

namespace BelriTia
{
    public class Window : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Window));

        /// <summary>
        /// Keeps the index as passed, even on Windows, where the constructor uses display 0
        /// instead.
        /// </summary>
        private int displayIndex;

        private SDL.SDL_Rect rect;
        private Color backColour;

        private List<IElement> disposedElements = new();
        private List<IElement> elementsToUpdate = new();

        private bool invalidated;

        private bool isDisposed;

        private IntPtr window;
        private IntPtr renderer;

        public int DisplayIndex => displayIndex;

        public Color BackColour 
        {
            get => backColour;
            set
            {
                backColour = value;

                Invalidate();
            }
        }

        public IntPtr RendererHandle => renderer;

        /// <summary>
        /// Drawn in list order, so later elements appear on top; it may change while Update runs,
        /// which the update and render loops allow for.
        /// </summary>
        public List<IElement> Elements { get; } = new();

        /// <summary>
        /// Display bounds, or the reduced size on Windows.
        /// </summary>
        public int Width => rect.w;

        public int Height => rect.h;

        public bool RendererFaulted { get; set; }

        /// <summary>
        /// False when the constructor returned early before creating both handles.
        /// </summary>
        public bool IsValid => window != IntPtr.Zero && renderer != IntPtr.Zero;

        public Window(string title, int displayIndex)
        {
            this.displayIndex = displayIndex;

            if (SDL.IsRunningOnWindows)
            {
                displayIndex = 0;
            }

            if (SDL.SDL_GetDisplayBounds(displayIndex, out rect) < 0)
            {
                log.Error($"Failed to get display bounds [DisplayIndex:{displayIndex}][Error:{SDL.SDL_GetError()}]");
                return;
            }

            SDL.SDL_WindowFlags windowFlags = SDL.SDL_WindowFlags.SDL_WINDOW_BORDERLESS;

            // While debugging in Windows, I'd like to make the window a bit smaller
            if (SDL.IsRunningOnWindows)
            {
                // Window size
                const int WINDOW_WIDTH = 3840;
                // With a display at (0,0) this gives a 1920x1080 window at (960,540), centred on a
                // 3840x2160 area.
                const int WINDOW_HEIGHT = 2160;

                // Resize and re-position the (windowed) SDL window
                rect = new SDL.SDL_Rect
                {
                    x = rect.x + WINDOW_WIDTH / 2 / 2,
                    y = rect.y + WINDOW_HEIGHT / 2 / 2,
                    w = WINDOW_WIDTH / 2,
                    h = WINDOW_HEIGHT / 2
                };
                // Clearing the flags drops borderless mode, giving an ordinary framed window.
                windowFlags = 0;
            }

            if (log.IsDebugEnabled)
            {
                log.Debug($"Initialising window to {rect.w}x{rect.h}");
            }

            // Make window
            window = SDL.SDL_CreateWindow(title, rect.x, rect.y, rect.w, rect.h, windowFlags);
            if (window == IntPtr.Zero)
            {
                log.Error($"Failed to create window [DisplayIndex:{displayIndex}][Error:{SDL.SDL_GetError()}]");
                return;
            }

            renderer = SDL.SDL_CreateRenderer(window, 0, SDL.SDL_RendererFlags.SDL_RENDERER_SOFTWARE | SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED);
            if (renderer == IntPtr.Zero)
            {
                log.Error($"Failed to create renderer [DisplayIndex:{displayIndex}][Error:{SDL.SDL_GetError()}]");
                return;
            }
        }

        /// <summary>
        /// The renderer is destroyed before the window it belongs to; repeated calls return at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            // Dispose of renderer
            SDL.SDL_DestroyRenderer(renderer);

            // Dispose of window
            SDL.SDL_DestroyWindow(window);

            renderer = IntPtr.Zero;
            window = IntPtr.Zero;

            isDisposed = true;
        }

        public void Invalidate() 
        {
            invalidated = true;
        }

        /// <summary>
        /// Collects first and removes afterwards, because removing from a List while enumerating it
        /// throws.
        /// </summary>
        private void RemoveDisposedElements()
        {
            foreach (var element in Elements)
            {
                if (element != null && element.IsDisposed)
                {
                    disposedElements.Add(element);
                }
            }

            foreach (var element in disposedElements) 
            {
                if (Elements.Contains(element))
                {
                    Elements.Remove(element);
                }
            }
            
            disposedElements.Clear();
        }

        /// <summary>
        /// The ref parameter shadows the field of the same name and is only ever set to true here,
        /// so one flag can be passed to several windows to learn whether any asked for a redraw.
        /// </summary>
        public void Update(ref bool invalidated)
        {
            // Update (and re-render) all elements
            elementsToUpdate.AddRange(Elements);

            // Iterates a copy, so elements may add to or remove from Elements during their Update;
            // the Contains check skips any removed earlier in the same pass.
            foreach (var target in elementsToUpdate)
            {
                if (target != null)
                {
                    if (!target.IsDisposed && Elements.Contains(target))
                    {
                        target.Update();
                    }
                }
            }

            elementsToUpdate.Clear();

            // Elements that disposed themselves during this pass, such as a timed-out MessageBox,
            // are removed now.
            RemoveDisposedElements();

            if (this.invalidated)
            {
                invalidated = true;

                this.invalidated = false;
            }
        }

        /// <summary>
        /// Alpha is fixed at 255 so the clear is opaque; a failure to set the colour or clear
        /// throws instead of drawing a partial frame.
        /// </summary>
        public void Render()
        {
            // Set rendering color
            if (SDL.SDL_SetRenderDrawColor(RendererHandle, backColour.R, backColour.G, backColour.B, 255) < 0)
            {
                throw new Exception($"Failed to set draw colour [DisplayIndex:{displayIndex}][Error:{SDL.SDL_GetError()}]");
            }

            // Clear window
            if (SDL.SDL_RenderClear(renderer) < 0)
            {
                throw new Exception($"Failed to clear [DisplayIndex:{displayIndex}][Error:{SDL.SDL_GetError()}]");
            }

            // If Elements changes during enumeration, the List throws InvalidOperationException
            // and the draw restarts after 50 ms, up to 100 times (about 5 seconds). The frame is
            // presented afterwards even if the last attempt failed.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // Re-render all elements
                    foreach (var element in Elements)
                    {
                        if (element == null)
                        {
                            continue;
                        }

                        element.Render();
                    }
                }
                catch (InvalidOperationException ioe)
                {
                    log.Error($"Elements array was probably modified, trying again in 50ms", ioe);
                    Thread.Sleep(50);

                    continue;
                }

                break;
            }

            // Update screen
            SDL.SDL_RenderPresent(renderer);
        }
    }
}

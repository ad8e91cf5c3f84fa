/*
 * Renders a string into a wrapped, coloured SDL_ttf surface each time Value is assigned, wraps
 * that surface in a Texture bound to the owning window, and forwards Render, Opacity and
 * TargetRectangle to the texture. Rendering reads Font.Handle, the stored colour and window.Width,
 * so a later change to Colour or Font shows only after Value is assigned again. Width and Height
 * come from the current surface. Changes that alter what is drawn call window.Invalidate so the
 * window redraws.
 */
using log4net;
using SDL2;
using System;
using System.Drawing;

namespace BelriTia
{
    /// <summary>
    /// Wrapped text rendered once into a surface and texture whenever Value changes.
    /// </summary>
    public class Text : IElement, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Text));

        /// <summary>
        /// Kept in SDL form so it can go straight to the TTF render call; the Colour getter
        /// converts it back to a System.Drawing.Color.
        /// </summary>
        private SDL.SDL_Color colour;
        private string value;

        /// <summary>
        /// Created in the Value setter and handed to the texture; both are released together there
        /// and in Dispose.
        /// </summary>
        private Surface surface;
        private Texture texture;

        /// <summary>
        /// Must be set before Colour is assigned, since the Colour setter calls Invalidate on it.
        /// </summary>
        private Window window;

        private bool isDisposed;

        public bool IsDisposed => isDisposed;

        public Font Font { get; set; }

        public Color Colour 
        {
            get 
            {
                return Color.FromArgb(colour.a, colour.r, colour.g, colour.b);
            }
            set 
            {
                colour = new SDL.SDL_Color
                {
                    a = value.A,
                    r = value.R,
                    g = value.G,
                    b = value.B
                };

                window.Invalidate();
            }
        }

        public double Opacity
        {
            // With no rendered texture, opacity and rectangle setters are ignored and getters
            // return defaults.
            get => texture?.Opacity ?? 0.0;
            set
            {
                if (texture == null)
                {
                    return;
                }

                texture.Opacity = value;
                window.Invalidate();
            }
        }

        public Rectangle TargetRectangle
        {
            get => texture?.TargetRectangle ?? new Rectangle();
            set
            {
                if (texture == null)
                {
                    return;
                }

                texture.TargetRectangle = value;
                window.Invalidate();
            }
        }

        public string Value
        {
            get => value;
            set
            {
                // Any previous surface and texture are released first, so a failed or empty render
                // leaves nothing to draw.
                this.value = value;

                // Regenerate texture
                if (texture != null)
                {
                    texture.Dispose();
                    texture = null;
                }

                if (surface != null)
                {
                    surface.Dispose();
                    surface = null;
                }

                // Null or empty text renders nothing and Width and Height become 0.
                if (string.IsNullOrEmpty(value))
                {
                    // Nothing to do
                    return;
                }

                // Render text into surface
                IntPtr surfaceHandle = SDL_ttf.TTF_RenderText_Blended_Wrapped(Font.Handle, value, colour, (uint)(window.Width - 80));
                // Text wraps at the window width minus 80 pixels, so a 1920-wide window wraps at
                // 1840; on failure both surface and texture stay null.
                if (surfaceHandle == IntPtr.Zero)
                {
                    log.Error($"Failed to render text to surface [Error:{SDL.SDL_GetError()}]");
                    return;
                }

                // From here Width and Height report this surface's size.
                surface = new Surface(surfaceHandle);

                // Make texture from surface
                texture = new Texture(window, surface);

                window.Invalidate();
            }
        }

        public int Width => surface?.Width ?? 0;

        public int Height => surface?.Height ?? 0;

        public Text(Window window, Font font, Color colour)
        {
            // Assigned before Colour because the Colour setter calls window.Invalidate, which
            // needs the window. No texture exists yet, so nothing draws until Value is set.
            this.window = window;

            Font = font;
            Colour = colour;
        }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            texture?.Dispose();
            texture = null;

            surface?.Dispose();
            surface = null;

            // Once this is set, Window.Update skips this element and removes it from Elements.
            isDisposed = true;
        }

        public void Update()
        {
            // Do nothing
        }

        public void Render()
        {
            // Nothing draws until a non-empty Value has rendered successfully.
            if (texture == null)
            {
                return;
            }

            texture.Render();
        }
    }
}

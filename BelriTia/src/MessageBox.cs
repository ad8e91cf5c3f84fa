/*
 * Shows a text message centred on a window over an optional bitmap background, and can dismiss
 * itself. The constructor centres the text in the window, grows a background rectangle around it,
 * and starts a stopwatch if a timeout is given. Window calls Update on each pass. Once the timeout
 * has passed and the optional condition agrees, Update disposes the box and invalidates the
 * window, and Window then drops the disposed element. Render draws the background before the text,
 * so the text sits on top.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace BelriTia
{
    public class MessageBox : IElement, IDisposable
    {
        public enum BackgroundType
        {
            None,
            SemiTransparent,
            Solid
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(MessageBox));

        private readonly Window window;
        private Font font;
        private Texture background;
        private Rectangle backgroundRectangle;
        private readonly TimeSpan? timeout;
        private readonly Stopwatch timeoutStopwatch;

        private Text text;

        private bool isDisposed;

        public delegate bool TimeoutConditionEventHandler();

        public int Width => backgroundRectangle.Width;
        public int Height => backgroundRectangle.Height;

        /// <summary>
        /// Moves the background to the new top-left corner, keeping its size, then re-centres the
        /// text in it; e.g. a 340x130 background moved to (100,100) with 200x30 text puts the text
        /// at (170,150).
        /// </summary>
        public Point Location
        {
            get => backgroundRectangle.Location;
            set
            {
                // Update background position
                backgroundRectangle = new Rectangle
                {
                    X = value.X,
                    Y = value.Y,
                    Width = backgroundRectangle.Width,
                    Height = backgroundRectangle.Height
                };

                if (background != null)
                {
                    background.TargetRectangle = backgroundRectangle;
                }

                // Update text position
                text.TargetRectangle = new Rectangle()
                {
                    X = (int)(backgroundRectangle.X + (backgroundRectangle.Width / 2d) - (text.TargetRectangle.Width / 2d)),
                    Y = (int)(backgroundRectangle.Y + (backgroundRectangle.Height / 2d) - (text.TargetRectangle.Height / 2d)),
                    Width = text.TargetRectangle.Width,
                    Height = text.TargetRectangle.Height
                };
            }
        }

        public bool IsDisposed => isDisposed;

        public bool IsErrorMessage { get; }

        /// <summary>
        /// Checked only after the timeout has passed; with several handlers attached, the result of
        /// the last one decides.
        /// </summary>
        public event TimeoutConditionEventHandler TimeoutCondition;

        public MessageBox(Window window, 
            string message, 
            Color textColour, 
            int fontSize, 
            BackgroundType backgroundType,
            TimeSpan? timeout = null, 
            TimeoutConditionEventHandler timeoutCondition = null,
            Size? backgroundInflation = null,
            bool isErrorMessage = false)
        {
            this.window = window;

            IsErrorMessage = isErrorMessage;

            font = new Font(Path.Combine(Utils.ApplicationPath, "Fonts", "Vera.ttf"), fontSize);

            // Any value outside the enum falls through to the solid bitmap.
            switch (backgroundType) 
            {
                case BackgroundType.None:
                    background = null;
                    break;
                case BackgroundType.SemiTransparent:
                    background = new Texture(window, Path.Combine(Utils.ApplicationPath, "Bitmaps", "MessageBox-SemiTransparent.bmp"));
                    break;
                case BackgroundType.Solid:
                default:
                    background = new Texture(window, Path.Combine(Utils.ApplicationPath, "Bitmaps", "MessageBox-Solid.bmp"));
                    break;
            }

            text = new Text(window, font, textColour);
            text.Value = message;
            // The text is centred in the window by its rendered size; e.g. 200x30 text in a
            // 1920x1080 window lands at (860,525).
            text.TargetRectangle = new Rectangle
            {
                X = (int)((window.Width / 2d) - (text.Width / 2d)),
                Y = (int)((window.Height / 2d) - (text.Height / 2d)),
                Width = text.Width,
                Height = text.Height
            };

            backgroundRectangle = new Rectangle(text.TargetRectangle.X, 
                                                text.TargetRectangle.Y,
                                                text.TargetRectangle.Width,
                                                text.TargetRectangle.Height);

            // Inflate grows each side by the given amounts, so the default adds 140 to the width
            // and 100 to the height: the 200x30 text above gets a 340x130 background at (790,475).
            if (backgroundInflation != null)
            {
                backgroundRectangle.Inflate(backgroundInflation.Value.Width, backgroundInflation.Value.Height);
            }
            else 
            {
                backgroundRectangle.Inflate(70, 50);
            }

            if (background != null)
            {
                background.TargetRectangle = backgroundRectangle;
            }

            this.timeout = timeout;
            TimeoutCondition = timeoutCondition;

            // Without a timeout there is no stopwatch, so Update never dismisses the box itself.
            if (timeout != null)
            {
                timeoutStopwatch = new Stopwatch();
                timeoutStopwatch.Start();
            }
        }

        /// <summary>
        /// Repeated calls return at once; fields are set to null so Render's null checks skip parts
        /// already released.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            text?.Dispose();
            text = null;

            font?.Dispose();
            font = null;

            background?.Dispose();
            background = null;

            isDisposed = true;
        }

        public void Update()
        {
            if (isDisposed)
            {
                return;
            }

            if (timeoutStopwatch != null)
            {
                // The stopwatch exists only when a timeout was given, so the nullable comparison
                // always has a value here.
                if (timeoutStopwatch.Elapsed > timeout)
                { 
                    // When the condition returns false the box stays, and the check repeats on the
                    // next Update.
                    if (TimeoutCondition == null || TimeoutCondition?.Invoke() == true)
                    {
                        log.Debug("Message box dismissed");
                        Dispose();

                        // Requests a redraw so the area the box covered gets repainted; Window
                        // removes the disposed box in its RemoveDisposedElements step right after
                        // the update pass.
                        window.Invalidate();

                        return;
                    }
                }
            }
        }

        public void Render()
        {
            if (isDisposed)
            {
                return;
            }

            background?.Render();
            text?.Render();
        }
    }
}

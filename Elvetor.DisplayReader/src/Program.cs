/*
 * Starts SDL video and SDL_ttf, builds one Screen per display, connects application events to
 * those screens and runs the frame loop until SDL reports a quit. Screens are created in display
 * order, and each screen's position in the list is the index used to match it to reader
 * configuration. Each pass of the loop drains pending SDL events, stores the time since the
 * previous pass in Utils.DeltaTime, advances Application and then lets every screen update. When
 * no screen asks for a redraw, the loop sleeps 20 ms. On exit each screen is disposed before
 * SDL_Quit.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BelriTia;
using log4net;
using log4net.Config;
using SDL2;
using Elvetor.DisplayReader.Models;

namespace Elvetor.DisplayReader
{
    class Program
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Program));

        static void Main(string[] args)
        {
            // Logging is set up first so that failures during SDL start-up are recorded.
            Utils.SetupLogging();

            try
            {
                log.Debug("Initialising SDL");

                // SDL_Init returns a negative value on failure; Main then returns without creating
                // any window.
                if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO) < 0)
                {
                    log.Error("Failed to initialise SDL2 [Error:" + SDL.SDL_GetError() + "]");
                    return;
                }

                if (SDL_ttf.TTF_Init() < 0)
                {
                    log.Error("Failed to initialise SDL2_ttf [Error:" + SDL.SDL_GetError() + "]");
                    return;
                }

                log.Debug("Setting up screens");

                var screens = new List<Screen>();

                // On Windows exactly two windows are created, for display indexes 0 and 1, without
                // checking how many displays exist.
                if (SDL.IsRunningOnWindows)
                {
                    for (int displayIndex = 0; displayIndex < 2; displayIndex++)
                    {
                        if (log.IsDebugEnabled) log.Debug($"Display is connected [DisplayIndex:{displayIndex}]");

                        var screen = new Screen(new Window($"Elvetor.DisplayReader-{displayIndex + 1}", displayIndex));

                        // The setting key counts displays from 1, so display index 0 reads
                        // Screen1BackColour.
                        screen.BackColour = Utils.TryParseColour(ConfigurationManager.AppSettings[$"Screen{displayIndex + 1}BackColour"]);
                        screen.DisplayName = $"Display {displayIndex + 1}";

                        screens.Add(screen);
                    }

                }
                else
                { 
                    // On other systems displays are probed from index 0, and the loop stops at the
                    // first index Utils.IsDisplayConnected rejects. Connected displays after a gap
                    // are therefore not used, and 100 caps the search.
                    for (int displayIndex = 0; displayIndex < 100; displayIndex++)
                    {
                        if (!Utils.IsDisplayConnected(displayIndex))
                            break;

                        if (log.IsDebugEnabled) log.Debug($"Display is connected [DisplayIndex:{displayIndex}]");

                        var screen = new Screen(new Window($"Elvetor.DisplayReader-{displayIndex + 1}", displayIndex));

                        screen.BackColour = Utils.TryParseColour(ConfigurationManager.AppSettings[$"Screen{displayIndex + 1}BackColour"]);
                        screen.DisplayName = $"Display {displayIndex+1}";

                        screens.Add(screen);
                    }
                }

                #region Setup event handling

                // Each screen is matched to the reader entry whose screenIndex equals the screen's
                // position in the list. A screen with no matching entry is reported through
                // Application.HandleException and keeps its current name and info.
                Application.ReaderConfigurationUpdated += new Application.ReaderConfigurationUpdatedEventHandler((reader) =>
                {
                    log.Info("Reader configuration updated");
                    
                    foreach (var screen in screens)
                    {
                        var screenIndex = screens.IndexOf(screen);
                        var screenInfo = reader.screens.FirstOrDefault(s => s.screenIndex == screenIndex);

                        if (screenInfo == null)
                        {
                            Application.HandleException(log, $"Display is not setup for reader [ScreenNumber:{screenIndex + 1}]");
                            continue;
                        }

                        screen.DisplayName = screenInfo.screenName;
                        screen.ScreenInfo = screenInfo;
                    }
                });

                // Every screen is given the same status text and colour.
                Application.StatusUpdated += new Application.StatusUpdatedEventHandler(( status, colour) =>
                {
                    if (log.IsInfoEnabled) log.Info("Status updated [Status:" + status + "]");

                    foreach (var screen in screens)
                    {
                        screen.StatusColour = colour;
                        screen.Status = status;
                    }
                });

                #endregion

                // The handlers are attached before Initialise so that any events raised from it
                // are handled.
                Application.Initialise(screens);

                log.Debug("Starting application loop");

                // The stopwatch is not started until its first Restart, so the first pass's
                // DeltaTime is zero.
                var deltaStopwatch = new Stopwatch();

                var exiting = false;

                while (!exiting)
                {
                    // All queued events are drained on each pass. A quit event sets both the local
                    // flag and Application.IsExiting, and the loop ends only after the rest of the
                    // current pass has run.
                    while (SDL.SDL_PollEvent(out var sdlEvent) > 0)
                    {
                        if (sdlEvent.type == SDL.SDL_EventType.SDL_QUIT)
                        {
                            exiting = true;
                            Application.IsExiting = true;
                        }

                    }

                    Utils.DeltaTime = deltaStopwatch.Elapsed;

                    deltaStopwatch.Restart();

                    Application.Update();

                    var isRedrawRequired = false;

                    // Any screen can set the shared flag to request a redraw, and one screen
                    // setting it is enough to skip the sleep.
                    foreach (var screen in screens)
                    {
                        screen.Update(ref isRedrawRequired);
                    }

                    // Sleeping 20 ms on idle passes limits CPU use while no screen needs
                    // redrawing.
                    if (!isRedrawRequired)
                        Thread.Sleep(20);

                }

                log.Debug("Exiting");

                foreach (var screen in screens)
                    screen.Dispose();

                screens.Clear();

                SDL.SDL_Quit();
            }
            catch (Exception e)
            {
                // Any exception raised during start-up or in the loop is logged here, and Main
                // then ends.
                log.Error("Application error", e);
            }
        }
    }
}

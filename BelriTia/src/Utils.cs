/*
 * Holds process-wide helpers and counters: the cached application directory used to locate fonts
 * and bitmaps, live counts of fonts and surfaces, colour parsing, a display check and log4net
 * setup. SetupLogging configures the entry assembly's repository once. It adds a rolling file
 * appender and optional console output, both using a layout whose custom token prints the calling
 * method, found by walking the stack past log4net's own frames.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net.Util;
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Reflection;
using SDL2;

namespace BelriTia
{
    public static class Utils
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Utils));

        private static string applicationPath;
        /// <summary>
        /// Computed on first read from the entry assembly's location and reused afterwards.
        /// </summary>
        public static string ApplicationPath 
        {
            get 
            {
                if (applicationPath == null)
                {
                    applicationPath = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
                }

                return applicationPath;
            }
        }

        public static TimeSpan DeltaTime { get; set; }

        /// <summary>
        /// Incremented by Font's constructor and decremented by its Dispose, so it counts fonts
        /// currently open.
        /// </summary>
        public static int FontCount { get; set; }

        public static int SurfaceCount { get; set; }


        /// <summary>
        /// Expects decimal "red,green,blue", e.g. "255,128,0" gives R255 G128 B0. Null or empty
        /// input gives black without logging. A wrong number of parts, a non-number, or a value
        /// outside 0-255 (which FromArgb rejects) is logged and also gives black.
        /// </summary>
        public static Color TryParseColour(string rgbString) 
        {
            try
            {
                if (string.IsNullOrEmpty(rgbString))
                {
                    return Color.Black;
                }

                // Parse red,green,blue
                var components = rgbString.Split(',');

                if (components.Length != 3)
                {
                    log.Error("Failed to parse colour");

                    return Color.Black;
                }

                // int.Parse accepts surrounding whitespace, so "255, 128, 0" parses the same way.
                return Color.FromArgb(int.Parse(components[0]), int.Parse(components[1]), int.Parse(components[2]));
            }
            catch (Exception ex)
            {
                log.Error("Failed to parse colour", ex);
                return Color.Black;
            }
        }

        public class StackTraceConverter : PatternConverter
        {
            /// <summary>
            /// Starts at frame 1 to skip this method and moves past every frame from log4net's
            /// assembly, so the first remaining frame is the code that called the logger. That
            /// frame is written as Type.Method(file:line); file and line come out empty or 0
            /// without debug symbols. Any failure, such as running off the end of the stack, writes
            /// nothing.
            /// </summary>
            protected override void Convert(TextWriter writer, object state)
            {
                try
                {
                    var st = new System.Diagnostics.StackTrace(true);

                    var frameIndex = 1;
                    while (st.GetFrame(frameIndex).GetMethod().DeclaringType.Assembly == typeof(LogManager).Assembly)
                    {
                        frameIndex++;

                    }

                    var actualStackTrace = new System.Diagnostics.StackTrace(st.GetFrame(frameIndex));

                    writer.Write($"{actualStackTrace.GetFrame(0).GetMethod().DeclaringType.FullName}.{actualStackTrace.GetFrame(0).GetMethod().Name}({actualStackTrace.GetFrame(0).GetFileName()}:{actualStackTrace.GetFrame(0).GetFileLineNumber()})");
                }
                catch (Exception)
                {
                }
            }
        }



        public class StackTracePatternLayout : PatternLayout
        {
            /// <summary>
            /// Registers the converter under the name used by the %location-custom token; it has to
            /// be added before ActivateOptions parses the conversion pattern.
            /// </summary>
            public StackTracePatternLayout()
            {
                AddConverter(new ConverterInfo
                {
                    Name = "location-custom",
                    Type = typeof(StackTraceConverter)
                });
            }
        }

        /// <summary>
        /// A missing LogLevel setting or an unknown level name yields no level, so it falls back to
        /// Warn. The whole setup runs only while the repository is unconfigured and marks it
        /// configured at the end, so later calls change nothing, including the level.
        /// </summary>
        public static void SetupLogging()
        {
            var logLevel = ConfigurationManager.AppSettings["LogLevel"];
            var logDir = ConfigurationManager.AppSettings["LogDir"];
            var logName = ConfigurationManager.AppSettings["LogName"];
            var logToConsole = ConfigurationManager.AppSettings["LogToConsole"];

            Level level = null;
            if (logLevel != null)
            {
                level = LogManager.GetRepository(Assembly.GetEntryAssembly()).LevelMap[logLevel];
            }

            if (level == null)
            {
                level = Level.Warn;
            }

            var repository = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly());

            if (!repository.Configured)
            {
                var pl = new StackTracePatternLayout
                {
                    ConversionPattern = $"%d %level thread=%t [{{log4net:HostName=%property{{log4net:HostName}}}}] %location-custom [%m]%n"
                };

                pl.ActivateOptions();

                if (string.IsNullOrEmpty(logDir))
                {
                    // The default is a logs folder under the parent of the application's
                    // directory.
                    logDir = Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.Parent.FullName, "logs");
                }

                if (string.IsNullOrEmpty(logName))
                {
                    logName = $"Elvetor.DisplayReader.txt";
                }

                var logFile = Path.Combine(logDir, logName);

                // Rolls by date and flushes every event; the minimal lock opens the file only for
                // each write, so other processes can share it.
                var roller = new RollingFileAppender
                {
                    RollingStyle = RollingFileAppender.RollingMode.Date,
                    Layout = pl,
                    File = logFile,
                    ImmediateFlush = true,
                    LockingModel = new FileAppender.MinimalLock()
                };

                // Backslash-escaped characters in a date pattern are emitted literally, so this
                // appends a fixed suffix after the date part of each rolled file name.
                roller.DatePattern += ".\\t\\x\\t";

                roller.ActivateOptions();

                repository.Root.AddAppender(roller);

                if (string.Equals(logToConsole, "true", StringComparison.OrdinalIgnoreCase))
                {
                    var consoleAppender = new ConsoleAppender
                    {
                        Layout = pl
                    };

                    consoleAppender.ActivateOptions();

                    repository.Root.AddAppender(consoleAppender);
                }

                repository.Threshold = level;
                repository.Configured = true;
            }
        }

        /// <summary>
        /// SDL reports an error for an index with no display, so a negative result means nothing is
        /// connected there.
        /// </summary>
        public static bool IsDisplayConnected(int displayIndex) 
        {
            if (SDL.SDL_GetDisplayBounds(displayIndex, out _) < 0)
            {
                return false;
            }

            return true;
        }
    }
}

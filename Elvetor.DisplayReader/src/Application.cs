using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BelriTia;
using log4net;
using SDL2;
using Elvetor.DisplayReader.Models;
using Elvetor.DisplayReader.WebAPI;

namespace Elvetor.DisplayReader
{
	/// <summary>
	/// Connects the screens to the reader web service: tests the connection, hands on the reader
	/// configuration and the status, shows errors on every screen and runs queued actions on the
	/// main loop's thread.
	/// </summary>
	internal static class Application
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Application));

		public delegate void ReaderConfigurationUpdatedEventHandler(Reader reader);

		public delegate void StatusUpdatedEventHandler(string status, Color colour);

		public static event ReaderConfigurationUpdatedEventHandler ReaderConfigurationUpdated;

		public static event StatusUpdatedEventHandler StatusUpdated;

		private static readonly ConcurrentQueue<Action> actions = new();
		private static readonly Stopwatch connectionStopwatch = new();
		private static List<Screen> screens = new();
		private static Thread mainThread;
		private static Reader reader;
		private static int isTestingConnection;
		private static PosixSignalRegistration[] signalRegistrations;

		public static bool Connected { get; private set; }

		public static bool IsExiting { get; set; }

		public static bool DiagnosticsMode { get; private set; }

		public static string AssemblyPath => Path.GetDirectoryName(typeof(Application).Assembly.Location);

		public static WebAPIClient WebAPIClient { get; private set; }

		public static CommandThread CommandThread { get; } = new CommandThread();

		/// <summary>
		/// Called on the main loop's thread, which Update, HandleException and UpdateStatus then
		/// treat as the one that may change the windows.
		/// </summary>
		public static void Initialise(List<Screen> screens)
		{
			Application.screens = screens;
			mainThread = Thread.CurrentThread;

			// The runtime takes SIGINT and SIGTERM before SDL can, so they are handed on to the
			// main loop as SDL_QUIT.
			signalRegistrations = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM }.Select(signal => PosixSignalRegistration.Create(signal, context =>
			{
				context.Cancel = true;
				var quitEvent = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_QUIT };
				SDL.SDL_PushEvent(ref quitEvent);
			})).ToArray();

			DiagnosticsMode = Boolean.TryParse(ConfigurationManager.AppSettings["DiagnosticsMode"], out var diagnosticsMode) && diagnosticsMode;

			WebAPIClient = new WebAPIClient(Guid.Parse(ConfigurationManager.AppSettings["PublicKey"]), ConfigurationManager.AppSettings["ReaderId"]);

			TestConnection();
		}

		/// <summary>
		/// Asks the service for the reader in the background: never two at once, nor again within
		/// 10 seconds of the last, so that a failing report is not fetched again every frame.
		/// </summary>
		public static void TestConnection()
		{
			if (connectionStopwatch.IsRunning && connectionStopwatch.Elapsed.TotalSeconds < 10)
				return;

			if (Interlocked.Exchange(ref isTestingConnection, 1) == 1)
				return;

			connectionStopwatch.Restart();

			Task.Run(async () =>
			{
				try
				{
					var result = await WebAPIClient.GetReader();

					BeginInvoke(() =>
					{
						reader = result;
						Connected = true;
						UpdateStatus(null, Color.White);
						ReaderConfigurationUpdated?.Invoke(result);
					});
				}
				catch (Exception ex)
				{
					log.Error("Testing connection", ex);

					BeginInvoke(() =>
					{
						Connected = false;
						UpdateStatus("Not connected", Color.Red);
					});
				}
				finally
				{
					connectionStopwatch.Restart();
					Interlocked.Exchange(ref isTestingConnection, 0);
				}
			});
		}

		/// <summary>
		/// Called once a frame: runs the queued actions in order, then tests the connection again
		/// every 10 seconds while disconnected, or after configRefreshMinutes while connected.
		/// </summary>
		public static void Update()
		{
			while (actions.TryDequeue(out var action))
				action();

			if (Connected ? reader != null && connectionStopwatch.Elapsed.TotalMinutes > reader.configRefreshMinutes : connectionStopwatch.Elapsed.TotalSeconds > 10)
				TestConnection();
		}

		public static void BeginInvoke(Action action)
		{
			actions.Enqueue(action);
		}

		public static void UpdateStatus(string status, Color colour)
		{
			if (Thread.CurrentThread != mainThread)
			{
				BeginInvoke(() => UpdateStatus(status, colour));
				return;
			}

			StatusUpdated?.Invoke(status, colour);
		}

		/// <summary>
		/// Logs the error, sets the status in red when one is given, and shows the message on every
		/// screen in place of its previous error box.
		/// </summary>
		public static void HandleException(ILog log, string message, Exception exception = null, string status = null, TimeSpan? timeout = null, MessageBox.TimeoutConditionEventHandler timeoutCondition = null)
		{
			log.Error(message, exception);

			if (Thread.CurrentThread != mainThread)
			{
				BeginInvoke(() => ShowError(message, status, timeout, timeoutCondition));
				return;
			}

			ShowError(message, status, timeout, timeoutCondition);
		}

		/// <summary>
		/// A failed report fetch counts as a lost connection until the next connection test answers.
		/// </summary>
		public static void HandleScreenOutputServiceException(string message, Exception exception, string status)
		{
			Connected = false;
			HandleException(log, message, exception, status);
		}

		private static void ShowError(string message, string status, TimeSpan? timeout, MessageBox.TimeoutConditionEventHandler timeoutCondition)
		{
			if (status != null)
				UpdateStatus(status, Color.Red);

			foreach (var window in screens.Select(s => s.Window).Where(w => w != null))
			{
				foreach (var messageBox in window.Elements.OfType<MessageBox>().Where(m => m.IsErrorMessage).ToArray())
					messageBox.Dispose();

				window.Elements.Add(new MessageBox(window, message, Color.White, 30, MessageBox.BackgroundType.Solid, timeout, timeoutCondition, null, true));
				window.Invalidate();
			}
		}
	}
}

/*
 * Each ReaderRun owns a new temp folder. It holds a service subfolder that the Python web service
 * script serves, a program subfolder with a copy of the built program and its config, and the
 * program's reader.log. Tests go in this order: sample files in the constructor, WriteReader,
 * StartService, StartProgram, then WaitFor or WaitForLog. Dispose kills both processes and deletes
 * the folder. PublicKey and ReaderId are given to both sides, so the service answers the program's
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Elvetor.DisplayReader.Models;
using Newtonsoft.Json;
using Xunit;

namespace Elvetor.DisplayReader.Tests
{
	/// <summary>
	/// The web service stand-in from stubs/ and the built program, each run as a process, in a
	/// folder of this run's own, on the loopback port of this project's WebServiceURL setting.
	/// </summary>
	internal sealed class ReaderRun : IDisposable
	{
		public const string PublicKey = "6f1c2a3e-8b7d-4c5e-9a10-2b3c4d5e6f70";
		public const string ReaderId = "reader-1";

		/// <summary>
		/// Found once for all runs, by walking up from the folder of the test binaries.
		/// </summary>
		private static readonly string repoPath = FindRepoPath();

		private Process service;
		private Process program;

		public string Folder { get; } = Directory.CreateTempSubdirectory("reader-run-").FullName;

		public string ServiceFolder => Path.Combine(Folder, "service");

		public string ProgramFolder => Path.Combine(Folder, "program");

		/// <summary>
		/// WriteReader copies this into reader.json, so it must be set before WriteReader is
		/// called.
		/// </summary>
		public int ConfigRefreshMinutes { get; set; } = 5;

		/// <summary>
		/// Empty until the program creates its log, so a wait on the log just keeps polling.
		/// </summary>
		public string Log => File.Exists(Path.Combine(Folder, "reader.log")) ? File.ReadAllText(Path.Combine(Folder, "reader.log")) : "";

		/// <summary>
		/// Copies the named report files of the stand-in's sample into this run's service folder.
		/// </summary>
		public ReaderRun(params string[] sampleFiles)
		{
			Directory.CreateDirectory(ServiceFolder);
			foreach (var name in sampleFiles)
				File.Copy(Path.Combine(repoPath, "stubs", "webservice", "sample", name), Path.Combine(ServiceFolder, name));
		}

		public static Models.Screen Screen(int screenIndex, params Report[] reports) =>
			new() { screenIndex = screenIndex, screenName = $"Line {screenIndex + 1}", reports = reports.ToList() };

		public static Report Report(int reportIndex, int displaySeconds = 30, int pageDisplaySeconds = 30, int refreshMinutes = 5) =>
			new() { reportIndex = reportIndex, displaySeconds = displaySeconds, pageDisplaySeconds = pageDisplaySeconds, refreshMinutes = refreshMinutes };

		/// <summary>
		/// Replaces reader.json whole. Calling it again while the program runs changes the
		/// configuration the program sees at its next fetch.
		/// </summary>
		public void WriteReader(params Models.Screen[] screens)
		{
			var reader = new Reader { name = "Test reader", configRefreshMinutes = ConfigRefreshMinutes, screens = screens.ToList() };
			File.WriteAllText(Path.Combine(ServiceFolder, "reader.json"), JsonConvert.SerializeObject(reader));
		}

		public void StartService(params string[] arguments)
		{
			// The port comes from the tests' own WebServiceURL, which is also the URL given to the
			// program, so both meet on it.
			var port = new Uri(ConfigurationManager.AppSettings["WebServiceURL"]).Port;
			service = Start("python3", new[] { Path.Combine(repoPath, "stubs", "webservice", "server.py"), "--port", port.ToString(), "--folder", ServiceFolder, "--public-key", PublicKey, "--reader-id", ReaderId }.Concat(arguments));

			// Connect throws until the script listens, and WaitFor counts that as not yet.
			WaitFor(() =>
			{
				using var client = new TcpClient();
				client.Connect("127.0.0.1", port);
				return true;
			}, "the web service stand-in to listen", 10);
		}

		/// <summary>
		/// Starts the program with DEBUG logging into this run's folder and the given settings over
		/// the tests' own.
		/// </summary>
		public void StartProgram(Dictionary<string, string> settings = null)
		{
			// Copies everything from the test output folder, which holds the built program, except
			// paths starting with Output, so no earlier run's bitmaps come along.
			foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
			{
				var relativePath = Path.GetRelativePath(AppContext.BaseDirectory, file);
				if (relativePath.StartsWith("Output"))
					continue;

				var target = Path.Combine(ProgramFolder, relativePath);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}

			var appSettings = new Dictionary<string, string>
			{
				["WebServiceURL"] = ConfigurationManager.AppSettings["WebServiceURL"],
				["PublicKey"] = PublicKey,
				["ReaderId"] = ReaderId,
				["LogLevel"] = "DEBUG",
				["LogDir"] = Folder,
				["LogName"] = "reader.log",
				["LogToConsole"] = "false",
			};
			// Given settings override the defaults; for example, DiagnosticsMode is added or
			// WebServiceURL is replaced.
			foreach (var setting in settings ?? new())
				appSettings[setting.Key] = setting.Value;

			// The config is built as plain text, so values are XML-escaped; a URL holding & would
			// otherwise break the file.
			File.WriteAllText(Path.Combine(ProgramFolder, "Elvetor.DisplayReader.dll.config"),
				"<configuration><appSettings>" + string.Concat(appSettings.Select(s => $"<add key=\"{s.Key}\" value=\"{SecurityElement.Escape(s.Value)}\" />")) + "</appSettings></configuration>");

			program = Start("dotnet", new[] { Path.Combine(ProgramFolder, "Elvetor.DisplayReader.dll") });
		}

		public void WaitForLog(string text, int seconds = 20) => WaitFor(() => Log.Contains(text), $"the log to hold \"{text}\"", seconds);

		/// <summary>
		/// Polls the condition, counting an exception as not yet; fails with the log past the time.
		/// </summary>
		public void WaitFor(Func<bool> condition, string what, int seconds = 20)
		{
			var stopwatch = Stopwatch.StartNew();
			while (stopwatch.Elapsed.TotalSeconds < seconds)
			{
				try
				{
					if (condition())
						return;
				}
				catch (Exception)
				{
				}
				// Polls every 200 ms, so a 20 s wait makes about 100 tries.
				Thread.Sleep(200);
			}
			// The log goes into the failure message to show how far the program got.
			Assert.Fail($"Timed out waiting for {what}. Log:\n{Log}");
		}

		public string OutputFile(string name) => Path.Combine(ProgramFolder, "Output", name);

		public static Size ImageSize(string path)
		{
			using var image = Image.FromFile(path);
			return image.Size;
		}

		/// <summary>
		/// Sends SIGTERM, as a user's kill does, and returns the program's exit code.
		/// </summary>
		public int Quit()
		{
			// 15 is SIGTERM. It is sent through libc because Process.Kill sends SIGKILL on Linux,
			// which the program cannot catch.
			kill(program.Id, 15);
			Assert.True(program.WaitForExit(15000), "The program did not end after SIGTERM");
			return program.ExitCode;
		}

		public void Dispose()
		{
			// Both processes have ended and been waited for before the folder is deleted, so
			// neither is still writing into it.
			foreach (var process in new[] { program, service }.Where(p => p != null))
			{
				if (!process.HasExited)
					process.Kill(true);
				process.WaitForExit();
				process.Dispose();
			}
			Directory.Delete(Folder, true);
		}

		private static Process Start(string fileName, IEnumerable<string> arguments)
		{
			// Output and error are redirected and read in the background, so a full pipe cannot
			// stall either process.
			var startInfo = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
			var process = Process.Start(startInfo);
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		private static string FindRepoPath()
		{
			var directory = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(directory.FullName, "stubs", "webservice", "server.py")))
				directory = directory.Parent;
			return directory.FullName;
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int kill(int pid, int signal);
	}
}

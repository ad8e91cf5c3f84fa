using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Elvetor.DisplayReader
{
	/// <summary>
	/// Runs external programs one command at a time and returns their standard output.
	/// </summary>
	internal class CommandThread
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(CommandThread));

		private readonly SemaphoreSlim commandLock = new(1, 1);

		/// <summary>
		/// Past the timeout the program is killed and a TimeoutException is thrown.
		/// </summary>
		public async Task<string> Execute(string fileName, string arguments, TimeSpan? timeout = null)
		{
			await commandLock.WaitAsync();

			try
			{
				if (log.IsDebugEnabled) log.Debug($"Executing command [FileName:{fileName}][Arguments:{arguments}]");

				using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false }))
				using (var cancellation = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan))
				{
					var output = process.StandardOutput.ReadToEndAsync();

					try
					{
						await process.WaitForExitAsync(cancellation.Token);
					}
					catch (OperationCanceledException)
					{
						process.Kill(true);
						throw new TimeoutException($"Command timed out [FileName:{fileName}][Timeout:{timeout}]");
					}

					return await output;
				}
			}
			finally
			{
				commandLock.Release();
			}
		}
	}
}

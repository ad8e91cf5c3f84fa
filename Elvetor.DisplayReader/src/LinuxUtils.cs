/*
 * Runs a command-line tool after putting each path into the argument placeholders {0}, {1} and so
 * on. On Windows, each path is first converted with wslpath and the tool runs under wsl; elsewhere
 * the paths are used as given.
 */
using SDL2;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elvetor.DisplayReader
{
    class LinuxUtils
    {
        public static async Task RunTool(string commandFileName, string commandArguments, string[] commandArgumentsPaths, TimeSpan? timeout = null)
        {
            if (SDL.IsRunningOnWindows)
            {
                var convertedPaths = new List<string>();
                foreach (var p in commandArgumentsPaths)
                {
                    var s = await Application.CommandThread.Execute("wsl", "wslpath \"" + p + "\"");
                    convertedPaths.Add(s);
                }

                for(var i = 0;i < convertedPaths.Count;i++)
                {
                    var p = convertedPaths[i];
                    // The placeholder index is the path's position, so "{1}" gets the second path,
                    // wrapped in quotes.
                    commandArguments = commandArguments.Replace("{" + i + "}", "\"" + p + "\"");
                }

                // The timeout applies only to this call, not to the wslpath conversions.
                await Application.CommandThread.Execute("wsl", commandFileName + " " + commandArguments, timeout);
            } else
            {
                for (var i = 0; i < commandArgumentsPaths.Length; i++)
                {
                    var p = commandArgumentsPaths[i];
                    commandArguments = commandArguments.Replace("{" + i + "}", "\"" + p + "\"");
                }

                await Application.CommandThread.Execute(commandFileName, commandArguments, timeout);
            }
        }
    }
}

/*
 * Runs an external program to completion and returns its standard output, trimmed, when it exits
 * with code zero, or its standard error otherwise. Start failures are logged and give an empty
 * string. When showOutput is set, successful output is also logged at debug level.
 */
using Mivavia.Container;
using System;
using System.Diagnostics;
using Docker.DotNet;
using Docker.DotNet.Models;

namespace Mivavia.Jalvabex.Container
{
    public class ContainerManager
    {
        Logging.Manager Log = Logging.Manager.Instance;

        public string RunProcessString(string fileNameArg, string arguments, bool showOutput)
        {
            var output = "";

            var processStartInfo = new ProcessStartInfo
            {
                FileName = fileNameArg,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = new Process { StartInfo = processStartInfo };

            try
            {
                process.Start();
            }
            catch (Exception exception)
            {
                Log.Error("jalvabex", string.Format("{0}: {1}. Is {2} installed?", exception.GetType(), exception.Message, fileNameArg), false);
                return "";
            }

            // Standard output is read asynchronously while standard error is drained on this
            // thread, so a full pipe on either stream cannot stall the child process.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEnd();
            output = outputTask.Result;
            process.WaitForExit();

            // Trims only the ends: "'abc'\r\n" becomes "abc".
            output = output.Trim('\'', '\r', '\n');

            if (process.ExitCode != 0)
            {
                // The error text is returned without trimming, and callers cannot tell it apart
                // from normal output by the return value alone.
                return standardError;
            }

            if (showOutput)
            {
                Log.Debug2("jalvabex", "Docker Manager:" + output, false);
            }

            return output;
        }
    }
}

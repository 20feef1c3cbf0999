/*
 * Runs an external command, captures its output, and uses this to check whether podman can be
 * launched.
 */
using System.Diagnostics;
using Mivavia.Logging;


namespace Mivavia.Container
{
    public class PodmanManager
    {
        private Manager Log = Manager.Instance;

        public string RunProcessString(string fileNameArg, string arguments, bool showOutput = false)
        {
            var message = "";
            var processStartInfo = new ProcessStartInfo
            {
                FileName = fileNameArg,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var proc = new Process {StartInfo = processStartInfo};
            proc.Start();
            // Stdout is read asynchronously while stderr is drained, so a child that fills one
            // pipe cannot block the other read.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            var error = proc.StandardError.ReadToEnd();
            message = outputTask.Result;
            proc.WaitForExit();
            // Strips quotes, CR and LF from both ends, e.g. "'4.9'\n" becomes "4.9".
            message = message.Trim('\'', '\r', '\n');
            // On a non-zero exit the stderr text is returned in place of stdout.
            if (proc.ExitCode != 0)
            {
                return error;
            }

            if (showOutput)
            {
                Log.Debug2("jalvabex", $"Podmanmanager:{message}");
            }

            return message;
        }

        public bool CheckPodman()
        {
            // Only an exception, such as podman failing to launch, gives false; a non-zero exit
            // still returns true.
            try
            {
                RunProcessString("podman", "version", false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

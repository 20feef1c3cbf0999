/*
 * Reacts to each login event by running a Docker login against the public registry named in the
 * dispatcher response. It tries the user's credentials first and then a fixed default account, and
 * logs which one succeeded or that both failed. Every value is passed through QuoteArgument before
 * it is joined into the command string.
 */
using Mivavia.Container;
using Mivavia.Fio;
using System;
using System.Linq;
using System.Text;

namespace Mivavia.Jalvabex.Observer.Actions.Login
{
    class Docker : IObserver<Data.Login>
    {
        Logging.Manager Log = Logging.Manager.Instance;

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(Data.Login value)
        {
            var dockerManager = new ContainerManager(new DockerManager(null, null));
            var response = value.Network.GetDispatcherResponse();
            var publicRegistry = (string)response.GetElement("public_registry");
            var output = "login " + QuoteArgument(publicRegistry) + " -u " + QuoteArgument(value.Username) + " -p " + QuoteArgument(value.Password);

            // Success is judged only by the text "Login Succeeded" appearing in the returned
            // output, so any error text counts as failure.
            if (dockerManager.Console(output).Contains("Login Succeeded"))
            {
                Log.Info("jalvabex", "The login to registry was successful. You are now logged in as " + value.Username + " and can use the public and private registry.", false);
            } else
            {
                output = "login " + QuoteArgument(publicRegistry) + " -u unknownsina -p <REGISTRY_PASSWORD>";

                if (dockerManager.Console(output).Contains("Login Succeeded"))
                {
                    Log.Info("jalvabex", "The login to registry was successful. You are now logged in as default user and can use the public hub.", false);
                } else
                {
                    Log.Error("jalvabex", "The login to registry was invalid. Please check if Docker is installed.", false);
                }
            }
        }

        /// <summary>
        /// Wraps the argument in double quotes so that Windows command-line parsing reads it back
        /// as one unchanged argument. A null argument becomes "".
        /// </summary>
        static string QuoteArgument(string argument)
        {
            if (argument == null)
            {
                return "\"\"";
            }

            var builder = new StringBuilder("\"");
            var backslashes = 0;

            foreach (var character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (character == '"')
                {
                    // Backslashes before a quote are doubled, and one more escapes the quote: a\"b
                    // becomes "a\\\"b".
                    builder.Append('\\', backslashes * 2 + 1);
                } else
                {
                    // Backslashes that are not followed by a quote are copied through unchanged.
                    builder.Append('\\', backslashes);
                }

                builder.Append(character);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so that they do not escape the closing quote:
            // C:\dir\ becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}

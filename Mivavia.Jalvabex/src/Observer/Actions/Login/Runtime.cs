/*
 * Logs Podman into the public registry named in the network's dispatcher response, first with the
 * Login value's credentials and, when the returned output lacks "Login Succeeded", again with a
 * fixed default account. Success is judged only by that substring in the string RunProcessString
 * returns. Every user-supplied argument passes through QuoteArgument so spaces, quotes and
 * backslashes reach podman as one argument each.
 */
using System;
using System.Text;
using Mivavia.Container;
using Mivavia.Logging;
using Mivavia.Jalvabex.Data;

namespace Mivavia.Jalvabex.Observer.Actions.Login
{
        class Runtime : IObserver<Mivavia.Jalvabex.Data.Login>
        {
            private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

            public void OnCompleted()
            {
                
            }

            public void OnError(Exception error)
            {
                
            }
            public void OnNext(Mivavia.Jalvabex.Data.Login value)
            {
                PodmanManager podmanRunner = new PodmanManager();
                // Without a working Podman no login is attempted and only a warning is logged.
                if (podmanRunner.CheckPodman())
                {
                    var dispatcherTree = value.Network.GetDispatcherResponse();
                    string registry = dispatcherTree.GetElement("public_registry");
                    Log.Debug1("jalvabex", "login " + registry + " -u " + value.Username + " -p *****", false);

                    var result = podmanRunner.RunProcessString("podman", "login " + QuoteArgument(registry) + " -u " + QuoteArgument(value.Username) + " -p " + QuoteArgument(value.Password), false);
                    if (result.Contains("Login Succeeded"))
                    {
                        Log.Info("jalvabex", "The login to registry was successful. You are now logged in as " + value.Username + " and can use the public and private registry.", false);
                    }
                    else
                    {
                        Log.Debug1("jalvabex", "Error logging into " + registry + ": invalid username/password", false);
                        Log.Debug1("jalvabex", "Logging into " + registry + " as default user instead.", false);

                        // Runs only after the user's login output lacked the success text; the
                        // registry is quoted, while the default credentials are passed as literal
                        // words.
                        var defaultresult = podmanRunner
                            .RunProcessString("podman", "login " + QuoteArgument(registry) + " -u unknownsina -p DEFAULT_REGISTRY_PASSWORD", false);
                        if (defaultresult.Contains("Login Succeeded"))
                        {
                            Log.Info("jalvabex", "The login to registry was successful. You are now logged in as default user and can use the public hub.", false);

                        }
                        else
                        {
                            Log.Error("jalvabex", "The login to registry was invalid. Please check if Podman is installed.", false);
                        }
                    }

                }
                else
                {
                    Log.Warning("pull", "Podman installation required.", false);
                }
            }

            /// <summary>
            /// Wraps an argument in double quotes using Windows command-line escaping, where
            /// backslashes only need escaping when they come before a quote or the closing quote; a
            /// null argument becomes an empty quoted string.
            /// </summary>
            private static string QuoteArgument(string argument)
            {
                var builder = new StringBuilder("\"");
                int backslashes = 0;
                foreach (char c in argument ?? string.Empty)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                        continue;
                    }
                    if (c == '"')
                    {
                        // A run of n backslashes before a quote becomes 2n+1 so the quote stays
                        // literal; for the input a\"b, one pending backslash turns into three,
                        // giving "a\\\"b".
                        builder.Append('\\', backslashes * 2 + 1);
                    }
                    else
                    {
                        builder.Append('\\', backslashes);
                    }
                    backslashes = 0;
                    builder.Append(c);
                }
                // Trailing backslashes are doubled so they cannot escape the closing quote, e.g.
                // C:\dir\ becomes "C:\dir\\".
                builder.Append('\\', backslashes * 2);
                builder.Append('"');
                return builder.ToString();
            }
        }
}

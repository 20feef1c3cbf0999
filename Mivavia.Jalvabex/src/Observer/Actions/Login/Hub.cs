/*
 * Logs in through the network object carried by each Login value and saves the returned username
 * and token, wrapped in a single-quoted JSON-like string and Base64-encoded, under the
 * "authentication" key of authentication.yaml in the user directory; OnCompleted and OnError do
 * nothing.
 */
using System;
using System.Text;
using Mivavia.Logging;
using Mivavia.Jalvabex.Data;
using Mivavia.Fio;

namespace Mivavia.Jalvabex.Observer.Actions.Login
{
    class Hub : IObserver<Mivavia.Jalvabex.Data.Login>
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
            Mivavia.Jalvabex.Network.AuthenticationID authID = value.Network.Login(value.Username, value.Password);
            IFile file = new Mivavia.Fio.File();

            Log.Debug1("login", "login - Username :" + authID.Username, false);
            Log.Debug1("login", "login - uuid : *****", false);

            var users = $"{{'Username' : '{authID.Username}' , 'UUID': '{authID.Token}'}}";

            var usrBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(users));

            file.Tree.SetElement("authentication", usrBase64);
            // The file name is appended directly to FullName, so the user directory path must
            // already end with a separator or the file lands beside it under a joined name.
            file.Writer.Write(value.Config.GetUserDirectory().FullName + "authentication.yaml");

            Log.Debug1("login", "login - write yaml : " + value.Config.GetUserDirectory().FullName + "authentication.yaml", false);
            Log.Info("login", "Login Succeeded to Hub.", false);
        }
    }
}

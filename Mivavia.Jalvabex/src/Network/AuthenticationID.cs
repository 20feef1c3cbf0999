/*
 * Parses a JSON login reply into a username and a token by loading it through a Fio file reader
 * and reading values from the resulting tree.
 */
using System;
using System.Linq;
using Mivavia.Fio;

namespace Mivavia.Jalvabex.Network
{
    public class AuthenticationID
    {
        
        public string Token;
        public string Username;
        public AuthenticationID(string json)
        {
            IFile fileReader = new Fio.File();
            fileReader.Reader.Read(System.Text.Encoding.UTF8.GetBytes(json));

            // The test accepts any key containing the text, while the read uses the exact key; if
            // neither spelling matches, Username stays null.
            if (fileReader.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("Username")) != null)
            {
                this.Username = fileReader.Tree.GetElement("Username");

            }
            else
            if (fileReader.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("username")) != null)
            {
                this.Username = fileReader.Tree.GetElement("username");
            }

            // Token is taken from the uuid element.
            this.Token = fileReader.Tree.GetElement("uuid");


        }
    }
}

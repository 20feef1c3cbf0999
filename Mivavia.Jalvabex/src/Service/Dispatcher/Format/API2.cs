using System;
using Mivavia.Fio;

namespace Mivavia.Jalvabex.Service.Dispatcher.Format
{
    /// <summary>
    /// The hub's dispatcher answer for API versions 2 and 3: the authentication, index, upload and
    /// download URLs and the public and private registry prefixes.
    /// </summary>
    public class API2
    {
        /// <summary>
        /// Returns null when the body is no readable document or an empty one.
        /// </summary>
        public ITree Read(byte[] body)
        {
            try
            {
                IFile file = new File();
                file.Reader.Read(body);
                return file.Tree.GetAllKeys().Count == 0 ? null : file.Tree;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

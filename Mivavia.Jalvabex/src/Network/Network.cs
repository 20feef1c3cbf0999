/*
 * Talks to a remote package service whose addresses come from a dispatcher reply that the
 * constructor fetches once. The constructor queries the dispatcher and parses its reply into
 * DispatcherTree. It then loads a saved login from authentication.yaml in the user directory, if
 * that file exists. Login, Search, Push and PullPackage each read a service address
 * (authentication, index, upload, download) from that tree and send the session id, plus the
 * stored token when an account is involved. Push blocks by polling webclientUploadReady, which the
 * WebClient completion handler sets, and shares publicHub and lastUploadPercentage with the upload
 * handlers.
 */
using System;
using System.IO;
using Mivavia.Logging;
using RestSharp;
using Mivavia.Fio;
using System.Net;
using Mivavia.Jalvabex.Service.Dispatcher.Format;
using Mivavia.Workspace;
using System.Net.Http.Headers;
using System.Text;

namespace Mivavia.Jalvabex.Network
{
    public class Network
    {
        /// <summary>
        /// Sent on every request as a sessionuuid or clientsession header, and also used to name
        /// the local download file in PullPackage.
        /// </summary>
        readonly string SessionUUID = string.Empty;
        readonly ITree DispatcherTree;
        readonly string APIVersion;
        /// <summary>
        /// Set by Push so that UploadFileCompleted can word a failure differently for private and
        /// public uploads.
        /// </summary>
        bool publicHub = false;
        /// <summary>
        /// Null when no authentication.yaml was found; Search checks for this before making a
        /// private request.
        /// </summary>
        public readonly AuthenticationID Authentication;

        /// <summary>
        /// Cleared before each upload and set by UploadFileCompleted; Push spins on it while the
        /// asynchronous upload runs.
        /// </summary>
        bool webclientUploadReady = false; 
        /// <summary>
        /// Starts at -1, so the first progress event always differs and gets logged; it is never
        /// reset, so its value carries over from one push to the next.
        /// </summary>
        int lastUploadPercentage = -1;
        public Logging.Manager Log = Logging.Manager.Instance;

        /// <summary>
        /// Contacts the dispatcher synchronously during construction, so any rejected or unusable
        /// reply makes the constructor throw AppException and no instance is created.
        /// </summary>
        public Network(DirectoryInfo userDirectory, Uri dispatcherUri,string apiversion ,string clientversion = "0.0.0",string sessionuuid = "NoJalvabexDispatcherSession")
        {
            this.APIVersion = apiversion;
            this.SessionUUID = sessionuuid;

            // Builds the dispatcher query; with apiversion 3 and the default client version, the
            // text appended after the address is ?apiversion=3&clientversion=0.0.0.
            StringBuilder builder = new StringBuilder();
            builder.Append(dispatcherUri.AbsoluteUri);
            builder.Append('?');
            builder.Append("apiversion="); builder.Append(apiversion);
            builder.Append("&clientversion="); builder.Append(clientversion);
            

            Log.Debug1("network", "Dispatcher Connect to "+builder.ToString()+" with..");
            Log.Debug1("network", "apiversion: "+apiversion+ " clientversion:"+clientversion+ " session:"+sessionuuid);
            var client = new RestClient( new RestClientOptions(builder.ToString()) { MaxTimeout = -1},null);
            var request = new RestRequest(builder.ToString(), Method.Get) { Timeout = -1 };
            // The session id travels as a header, not in the query string.
            request.AddHeader("sessionuuid", sessionuuid);
            RestResponse response = client.Execute(request);

            Log.Debug1("network", "Dispatcher response StatusCode to " + response.StatusCode);
            Log.Debug1("network", "Dispatcher Error message: "+response.ErrorMessage);
            // Transport errors are only logged here; the status switch below decides whether to
            // throw.
            if (response.ErrorException != null)
            {
                Log.Debug1("network", "Dispatcher Error exception message: " + response.ErrorException.Message);
                if (response.ErrorException.InnerException != null)
                {
                    Log.Debug1("network", "Dispatcher Error InnerException: " + response.ErrorException.InnerException.Message);
                }
            }

            switch (response.StatusCode)
            {
                // Only an OK reply leads to a parsed dispatcher tree; every other status throws
                // with the request address in the message.
                case HttpStatusCode.OK:

                    API2 dispatcher;

                    // Version 1 is rejected, versions 2 and 3 share the API2 reader, and any other
                    // value throws.
                    switch (apiversion)
                    {
                        case "1":
                            Log.Debug2("network", "Dispatcher response is invalid. No Support api 1");
                            throw new AppException(0, "Remote Service response is invalid. No Support api 1");
                        case "2":
                        case "3":
                            dispatcher = new Service.Dispatcher.Format.API2();
                            break;
                        default:
                            Log.Debug2("network", "Dispatcher response is invalid. No Support api 1");
                            throw new AppException(0, "Remote Service response is invalid.");
                    }
                    DispatcherTree = dispatcher.Read(Encoding.UTF8.GetBytes(response.Content));
                    // A null tree from the reader means the reply could not be used, and this is
                    // reported to the user as the service being unavailable.
                    if (DispatcherTree == null)
                    {
                        Log.Debug3("network", "Dispatcher is not available");
                        throw new AppException(0, "Remote Service is currently not available. Please try again later.");
                    }

                    break;
                case HttpStatusCode.Unauthorized:
                    throw new AppException(0, "Please login first.");
                case HttpStatusCode.BadRequest:
                    throw new AppException(0, builder.ToString() + " : 400 BadRequest");
                case HttpStatusCode.NotFound:
                    throw new AppException(0, builder.ToString() + " : 404 NotFound");
                default:
                    throw new AppException(0, builder.ToString() + " : " + response.StatusCode.ToString());
            }

            // A saved login is optional; without this file, Authentication is set to null.
            string authenticationFilepath = userDirectory.FullName + "/authentication.yaml";

            if (System.IO.File.Exists(authenticationFilepath))
            {
                IFile authenticationFile = new Mivavia.Fio.File();
                authenticationFile.Reader.Read(authenticationFilepath);
                string base64String = string.Empty;
                try
                {
                    // The authentication element holds base64-encoded JSON; decoding it yields the
                    // text that AuthenticationID parses.
                    base64String = (string)authenticationFile.Tree.GetElement("authentication");
                    byte[] base64EncodedBytes = Convert.FromBase64String(base64String);
                    string authenticationJson = Encoding.UTF8.GetString(base64EncodedBytes, 0, base64EncodedBytes.Length);

                    this.Authentication = new AuthenticationID(authenticationJson);
                    // The parsed token is replaced by the base64 string itself, which is the value
                    // later requests send in the authentication header.
                    this.Authentication.Token = base64String;

                }
                catch (Exception ex)
                {
                    // Any failure while reading, decoding or parsing is logged and rethrown as an
                    // AppException that carries only the original message.
                    Log.Error("default", "Error reading authentication.yaml: ", false);
                    throw new AppException(0, ex.Message);
                }
            }
            else
            {
                this.Authentication = null;
            }
        }

        /// <summary>
        /// Returns the tree parsed in the constructor; it cannot be null once construction
        /// succeeds, because a null tree throws there.
        /// </summary>
        public ITree GetDispatcherResponse()
        {
            return this.DispatcherTree;
        }

        /// <summary>
        /// Returns the login loaded from authentication.yaml, or null if there was none; the result
        /// of Login is not stored here.
        /// </summary>
        public AuthenticationID GetAuthenticationID()
        {
            return this.Authentication;
        }

        /// <summary>
        /// Posts the credentials to the dispatcher's authentication address and returns a new
        /// AuthenticationID built from the reply; it neither sets Authentication nor writes
        /// authentication.yaml.
        /// </summary>
        public AuthenticationID Login(string username, string password)
        {
            // A length of one or less is rejected, so both empty and single-character values fail.
            if (username.Length <= 1)
            {
                Log.Error("default", "login required username");
                throw new AppException(0, "login required username");
            }
            if (password.Length <= 1)
            {
                Log.Error("default", "login required password");
                throw new AppException(0, "login required password");
            }

            ITree dispatcherTree = GetDispatcherResponse();


            string currentService = dispatcherTree.GetElement("authentication");
            // The suffix is appended with no separator, so any slash before login must already be
            // part of the stored authentication address.
            currentService = currentService + "login";
            Log.Debug1(Logging.Manager.channelDefault, "Authentication Connect to "+ currentService);
            var client = new RestClient(new RestClientOptions(currentService) { MaxTimeout = -1 }, null);
            ITree data = new Tree();
            data.SetElement("username", username);
            data.SetElement("password", password);
            // The body is the tree's map converted to text, passed to AddJsonBody as a ready-made
            // string.
            string body = data.Map.ToString();

            var request = new RestRequest(currentService, Method.Post) { Timeout = -1 };
            request.AddHeader("Content-Type", "application/json");
            // Login sends the session as clientsession, whereas the dispatcher request and Search
            // use sessionuuid.
            request.AddHeader("clientsession", this.SessionUUID);
            request.AddJsonBody(body, "application/json");
            RestResponse response = client.Execute(request);

            Log.Debug1("network", "Authentication response StatusCode to " + response.StatusCode);
            Log.Debug1("network", "Authentication Error message: " + response.ErrorMessage);
            if (response.ErrorException != null)
            {
                Log.Debug1("network", "Authentication Error exception message: " + response.ErrorException.Message);
                if (response.ErrorException.InnerException != null)
                {
                    Log.Debug1("network", "Authentication Error InnerException: " + response.ErrorException.InnerException.Message);
                }
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:

                    // Token here comes from the reply's uuid element, not from the base64 form the
                    // constructor stores.
                    return new AuthenticationID(response.Content);

                case HttpStatusCode.Unauthorized:
                    throw new AppException(0, "The username or password is incorrect.");
                // A 400 is shown to the user the same way as a 401, while the address is kept for
                // the debug log.
                case HttpStatusCode.BadRequest:
                    Log.Debug2("network", currentService + " : 400 BadRequest");
                    throw new AppException(0, "The username or password is incorrect.");

                case HttpStatusCode.NotFound:
                    throw new AppException(0, currentService + " : 404 NotFound");

                default:
                    throw new AppException(0, "Authentication - " + response.StatusCode.ToString());
            }
        }

        /// <summary>
        /// Fetches a package index: the user's private index when PublicHub is false, otherwise the
        /// shared public index.yaml. Non-OK statuses are logged rather than thrown.
        /// </summary>
        public ITree Search(bool PublicHub = false)
        {
            ITree dispatcherTree = GetDispatcherResponse();
            IFile indexFile = new Fio.File();
            // Both variants start from the dispatcher's index element.
            string url = dispatcherTree.GetElement("index");
            RestResponse response;
            if (PublicHub == false)
            {
                // A private search needs a saved login with a username; if either is missing, the
                // call throws Require login.
                if (Authentication == null)
                {
                    throw new AppException(0, "Require login.");
                }
                if (Authentication.Username == null)
                {
                    throw new AppException(0, "Require login.");
                }
                // The private index address is the index address followed by the username and a
                // slash.
                url = url + Authentication.Username + "/";

                var client = new RestClient(new RestClientOptions(url) { MaxTimeout = -1 }, null);
                var request = new RestRequest(url, Method.Get) { Timeout = -1 };
                request.AddHeader("sessionuuid", SessionUUID);
                request.AddHeader("authentication", Authentication.Token);
                response = client.Execute(request);
            }
            else
            {
                // Public requests carry no authentication header.
                var client = new RestClient(new RestClientOptions(url + "public/index.yaml") { MaxTimeout = -1 });
                var request = new RestRequest(url + "public/index.yaml", Method.Get) { Timeout = -1 };
                request.AddHeader("sessionuuid", SessionUUID);
                response = client.Execute(request);
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    indexFile.Reader.Read(System.Text.Encoding.UTF8.GetBytes(response.Content));
                    return indexFile.Tree;

                case HttpStatusCode.Unauthorized:
                    Log.Error("search", "401 Unauthorized - Incorrect username or password.");
                    break;

                case HttpStatusCode.BadRequest:
                    Log.Error("search", url + " : 400 BadRequest - " + response.Content);
                    break;

                case HttpStatusCode.NotFound:
                    Log.Info("search", "404 NotFound - " + response.Content);
                    break;

                default:
                    if (response != null)
                    {
                        Log.Error("search", response.StatusCode.ToString());
                    }
                    else
                    {
                        Log.Error("search", "No response from server.");
                    }

                    break;
            }
            // Reached only after a non-OK status; it returns the tree of indexFile, which was
            // never read.
            return indexFile.Tree;
        }

        /// <summary>
        /// Uploads the file named by filestream and blocks until the upload has either completed or
        /// failed.
        /// </summary>
        public void Push(FileStream filestream,bool PublicHub = false)
        {
            // The stream is closed first; from here on only its Name is used, as the path handed
            // to the upload.
            filestream.Close();
            // Stored for UploadFileCompleted, which gives a private-hub hint for a 500 error only
            // when this is false.
            publicHub = PublicHub;
            ITree dispatcherTree = GetDispatcherResponse();


            webclientUploadReady = false;

            WebClient webClient = GetWebClient();
            WebHeaderCollection header = webClient.Headers;
            header.Add("clientsession", SessionUUID);
            // The token is sent for both private and public pushes, whereas PullPackage sends it
            // only for private pulls.
            header.Add("authentication", Authentication.Token);
            webClient.Headers = header;
            string url = (string)dispatcherTree.GetElement("upload");
            webclientUploadReady = false;

            if (PublicHub == false)
            {
                Log.Info("push", "Push to private Hub");
                // Private uploads go to the upload address followed by the username and a slash.
                webClient.UploadFileAsync(new Uri(url + Authentication.Username + "/"), filestream.Name);
                // Polls every 800 ms, printing a dot each time, until UploadFileCompleted sets the
                // flag. An error also sets it, so the loop ends either way and Push itself reports
                // no failure.
                while (!webclientUploadReady)
                {
                    System.Console.Write(".");
                    System.Threading.Thread.Sleep(800);
                }
                System.Console.Write("\n");
            }
            else
            {
                Log.Info("push", "Push to public Hub");
                // Public uploads go to the upload address followed by public/.
                webClient.UploadFileAsync(new Uri(url + "public/"), filestream.Name);
                while (!webclientUploadReady)
                {
                    System.Console.Write(".");
                    System.Threading.Thread.Sleep(800);
                }
                System.Console.Write("\n");
            }
        }

        /// <summary>
        /// Downloads a package into the storage folder and returns an open read stream on the local
        /// copy; the caller owns that stream.
        /// </summary>
        public FileStream PullPackage(bool PublicHub, Workspace.Info storage, string user, string packagename, string version)
        {
            ITree dispatcherTree = GetDispatcherResponse();
            string url = (string)dispatcherTree.GetElement("download");
            // For example, package foo at version 1.0 becomes foo_1.0.jalvabex.
            string packageName = packagename + "_" + version + ".jalvabex";

            string packageURL = string.Empty;
            if (PublicHub)
            {
                // For user u this is the download address followed by public/u/foo_1.0.jalvabex.
                packageURL = url + "public/" + user + "/" + packageName;
            }
            else
            {
                // The private address repeats the user: for user u it is the download address
                // followed by u/u/foo_1.0.jalvabex.
                packageURL = url + user + "/" + user + "/" + packageName;
            }

            // The local name depends only on the session id, so each pull in the same session
            // overwrites the previous download.
            string packageLocalfile = storage.Path + "/" + SessionUUID + ".jalvabex";

            WebClient webClient = GetWebClient();
            WebHeaderCollection header = webClient.Headers;
            header.Add("clientsession", SessionUUID);
            if (!PublicHub)
            {
                header.Add("authentication", Authentication.Token);
            }
            webClient.Headers = header;
            // Blocks until the download finishes; a failed download throws out of this call before
            // the file is opened.
            webClient.DownloadFileTaskAsync(new Uri(packageURL), packageLocalfile).GetAwaiter().GetResult();
            return System.IO.File.OpenRead(packageLocalfile);
        }

        /// <summary>
        /// Creates a fresh WebClient on each call, wired to this instance's handlers, which share
        /// the upload flag and percentage fields.
        /// </summary>
        WebClient GetWebClient()
        {
            WebClient webClient = new WebClient();

            webClient.DownloadProgressChanged += DownloadProgressCallback;
            webClient.UploadProgressChanged += UploadProgressCallback;
            webClient.UploadFileCompleted += UploadFileCompleted;
            return webClient;
        }

        void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            Log.Info("network", "BytesReceived:{" + e.BytesReceived.ToString() + "} TotalBytesToReceive:{" + e.TotalBytesToReceive.ToString() + "} ProgressPercentage:{" + e.ProgressPercentage.ToString() + "}");
        }

        /// <summary>
        /// Logs the outcome of an upload and sets webclientUploadReady last, which releases the
        /// wait loop in Push.
        /// </summary>
        void UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // A 401 logs a login hint; the next test then fails, so the raw error message is
                // logged as well.
                if (e.Error.Message.Contains("(401) Unauthorized"))
                {
                    Log.Error("network", "Please login to upload your package");
                }
                // The access hint appears only for private uploads; a 500 on a public upload logs
                // the raw message.
                if (e.Error.Message.Contains("(500) Internal Server Error.") && !this.publicHub)
                {
                    Log.Error("network", "Package upload failed. Do you have private hub access?");
                }
                else
                {
                    Log.Error("network", e.Error.Message);
                }
            }
            else
            {
                Log.Info("network", "...Upload 100%");
                Log.Info("network", "...Upload Completed.");
            }
            webclientUploadReady = true;
        }

        void UploadProgressCallback(object sender, UploadProgressChangedEventArgs e)
        {
            // Logs only when the percentage changes, so repeated events at the same value are
            // suppressed.
            if (lastUploadPercentage != e.ProgressPercentage)
            {
                Log.Info("network", "...Upload" + e.ProgressPercentage.ToString() + "%");
            }

            lastUploadPercentage = e.ProgressPercentage;
        }
    }
}

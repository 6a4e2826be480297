/*
 * Starts an HttpListener on a free loopback port for each test instance and exercises
 * WebEndpoints.Fetch, WebEndpoints.PostForm, IpLocation.Parse and NetworkMonitor.IsNewerVersion
 * against it. A loop on a pool thread answers feedback.php by recording the posted body, answers
 * ip_location.php with a fixed location, and answers any other path with 404 and an empty body.
 * Fetch reports through the static DataReceived event, so FetchAndWait subscribes a handler
 * filtered by URL, blocks on a reset event and unsubscribes in a finally block. Dispose closes the
 * listener, which ends the serving loop.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ___codefort;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's web calls against a listener on this machine: Fetch and the handler that routes
    /// its replies by URL (the public IP and location of the status display, the server list), the
    /// form post of the feedback page, and the reading of the ip_location reply and of the published
    /// client version that the update check compares.
    /// </summary>
    public sealed class WebCallTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        /// <summary>
        /// Written by the serving thread and read by the test only after PostForm has returned the
        /// reply.
        /// </summary>
        private string postedBody;

        public WebCallTests()
        {
            // Binding port 0 lets the system pick a free port, which is read back and released so
            // the listener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // GetContext blocks, so serving runs on a pool thread while the constructor returns.
            ThreadPool.QueueUserWorkItem(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve(object state)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, GetContext throws, and the catch returns
                    // to end the loop.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string reply;
                if (context.Request.Url.AbsolutePath.EndsWith("/feedback.php"))
                {
                    // The body is read fully before any reply is written, so postedBody is set
                    // before PostForm on the client side gets its answer.
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        postedBody = reader.ReadToEnd();
                    reply = "<xml><status>1</status></xml>";
                }
                else if (context.Request.Url.AbsolutePath.EndsWith("/ip_location.php"))
                {
                    reply = "<location><ip>203.0.113.7</ip><country>France</country><city>Paris</city><iso_code>FR</iso_code></location>";
                }
                else
                {
                    // The 404 status is what makes Fetch and PostForm report failure in the
                    // servers.xml and missing.php cases.
                    context.Response.StatusCode = 404;
                    reply = "";
                }
                byte[] data = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private WebEndpoints.DownloadCompletedEventArgs FetchAndWait(string url)
        {
            WebEndpoints.DownloadCompletedEventArgs received = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // DataReceived is static and shared, so the handler ignores completions tagged with
            // other URLs.
            WebEndpoints.GetDataAsyncCompletedHandler handler = (sender, e) =>
            {
                if (e.RequestedUrl == url)
                {
                    received = e;
                    done.Set();
                }
            };
            WebEndpoints.DataReceived += handler;
            try
            {
                WebEndpoints.Fetch(url);
                // The ten-second limit makes a lost reply fail the test with the URL instead of
                // hanging it.
                Assert.True(done.WaitOne(10000), "no reply for " + url);
            }
            finally
            {
                // Removing the handler in finally keeps handlers from earlier calls from piling up
                // on the static event.
                WebEndpoints.DataReceived -= handler;
            }
            // received is assigned before done.Set, so it is non-null whenever WaitOne succeeded.
            return received;
        }

        [Fact]
        public void FetchedLocationReachesTheHandlerTaggedWithItsUrl()
        {
            WebEndpoints.DownloadCompletedEventArgs e = FetchAndWait(prefix + "dialer/ip_location.php");

            Assert.True(e.IsSuccess);
            IpLocation location = IpLocation.Parse(e.Result);
            Assert.Equal("203.0.113.7", location.Ip);
            Assert.Equal("FR", location.IsoCode);
            // Location joins city and country as "Paris, France", the same format as FullName in
            // the server list.
            Assert.Equal("Paris, France", location.Location);
        }

        [Fact]
        public void AFailedFetchReportsItsError()
        {
            // The listener has no route for servers.xml, so this request gets a 404.
            WebEndpoints.DownloadCompletedEventArgs e = FetchAndWait(prefix + "windows/servers.xml");

            Assert.False(e.IsSuccess);
            // A failed fetch leaves Result as an empty string, not null, and sets Error.
            Assert.Equal("", e.Result);
            Assert.NotNull(e.Error);
        }

        [Fact]
        public void FeedbackFormIsPostedAndTheReplyReturnedOrEmptyOnFailure()
        {
            NameValueCollection form = new NameValueCollection();
            form.Add("your_name", "Ann");
            form.Add("country", "FR");
            form.Add("feedback", "fast & stable");

            string reply = WebEndpoints.PostForm(prefix + "feedback.php", form);

            Assert.Equal("<xml><status>1</status></xml>", reply);
            // The form is URL-encoded in insertion order: spaces become "+" and "&" becomes "%26".
            Assert.Equal("your_name=Ann&country=FR&feedback=fast+%26+stable", postedBody);
            // A 404 makes PostForm return an empty string rather than throw.
            Assert.Equal("", WebEndpoints.PostForm(prefix + "missing.php", form));
        }

        [Fact]
        public void OnlyAGreaterPublishedVersionIsAnUpdate()
        {
            Version current = new Version(2, 1, 0, 0);
            // "2.10" is newer because its minor part 10 exceeds 1. The parts are compared as
            // numbers, not as decimals.
            Assert.True(NetworkMonitor.IsNewerVersion("2.10", current));
            Assert.False(NetworkMonitor.IsNewerVersion("2.1", current));
            // An equal version does not count as an update, and text that is not a version, such
            // as an HTML page, yields false.
            Assert.False(NetworkMonitor.IsNewerVersion("<html>", current));
        }
    }
}

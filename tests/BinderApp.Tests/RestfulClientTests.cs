/*
 * Checks RestfulClient.Post against the in-process server. A note is serialized and arrives as
 * XML, and an unknown route is reported through TrackError with its status code. A value that
 * cannot be posted makes Post return false without sending, and a closed port also ends in
 * TrackError. ResultsClient collects TrackError messages in a list, so the asynchronous failures
 * can be awaited with SpinWait.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Calratix.Restful;
using Xunit;

namespace BinderApp.Tests
{
    public class RestfulClientTests
    {
        class ResultsClient : RestfulClient
        {
            public List<string> Errors { get; } = new List<string>();
            public ResultsClient(HttpClient client = null) : base(client ?? new HttpClient { BaseAddress = new Uri("http://clio.calratix.example/") }) { }
            public override void TrackError(string error) => Errors.Add(error);
        }

        public class Note
        {
            public string Text { get; set; }
        }

        [Fact]
        public void PostSendsXmlAndReportsWhatIsNotAccepted()
        {
            // Creating a Session starts the shared server and points HttpClient.DefaultProxy at
            // it, so the client's base host name reaches that server.
            new Session();
            var client = new ResultsClient();
            int received = BinderServer.Server.ClioResults.Count;

            Assert.True(client.Post("results", new Note { Text = "hello" }));
            SpinWait.SpinUntil(() => BinderServer.Server.ClioResults.Count > received, 10000);
            Assert.Equal("hello", BinderServer.Server.ClioResults[received].Element("Text")?.Value);

            // Post returns true even for a route that fails, so true means the send was started;
            // the failure arrives later through TrackError.
            Assert.True(client.Post("nowhere", new Note { Text = "lost" }));
            Assert.True(SpinWait.SpinUntil(() => client.Errors.Count > 0, 10000));
            Assert.Equal("Status code: NotFound", client.Errors[0]);

            int before = BinderServer.Server.ClioResults.Count;
            Assert.False(client.Post<IDisposable>("results", new System.IO.MemoryStream()));
            // The short sleep gives any stray send time to arrive before the server's result count
            // is compared.
            Thread.Sleep(300);
            Assert.Equal(before, BinderServer.Server.ClioResults.Count);

            // Binding port 0 and stopping at once yields a port with nothing listening. UseProxy =
            // false skips the default proxy, so the connection really fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            listener.Stop();
            var offline = new ResultsClient(new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = closed });
            Assert.True(offline.Post("results", new Note { Text = "unsent" }));
            Assert.True(SpinWait.SpinUntil(() => offline.Errors.Count > 0, 10000), "the failed send reaches TrackError");
        }
    }
}

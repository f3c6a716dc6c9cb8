/*
 * Reports one app result to a results service. ClioQueue copies the result's fields into a
 * ClioResult and posts it to the results path with a ResultClient built on the HttpClient named
 * "clio". Errors go to the caller's IErrorTracker: ResultClient overrides TrackError, so anything
 * the base client reports through it reaches the same tracker as the post's own failure.
 */
namespace Calratix.Clio
{
    using System;
    using System.Net.Http;
    using global::ClioClient.Requests;
    using global::ClioClient.Requests.Objects;

    public interface IErrorTracker
    {
        void TrackError(string error);
    }

    /// <summary>
    /// One result an app reports to Clio.
    /// </summary>
    public interface IClioResultProcessor
    {
        int NetworkId { get; }
        bool IsTesting { get; }
        string Username { get; }
        string ServiceType { get; }
        string RequestType { get; }
        global::ClioService.Data.PropertyType[] Properties { get; }
    }

    /// <summary>
    /// Sends results to the Clio service as XML over the "clio" client; failures go to the tracker.
    /// </summary>
    public class ClioQueue
    {
        public static Uri ProductionEndpoint { get; } = new Uri("http://clio.calratix.example/");

        private readonly IHttpClientFactory _factory;

        public ClioQueue(IHttpClientFactory factory)
        {
            _factory = factory;
        }

        public bool Post(IClioResultProcessor result, IErrorTracker tracker)
        {
            // Each post gets a new client around a fresh HttpClient from the factory, tied to that
            // call's tracker.
            var client = new ResultClient(_factory.CreateClient("clio"), tracker);
            // A false from Post is reported to the tracker as a serialization failure and returned
            // as false.
            if (!client.Post("results", ClioResult.From(result)))
            {
                tracker.TrackError("Clio result could not be serialized");
                return false;
            }
            return true;
        }
    }
}

namespace ClioService.Data
{
    public class PropertyType
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace ClioClient.Requests
{
    using System.Net.Http;
    using Calratix.Clio;
    using Calratix.Restful;

    /// <summary>
    /// The request client of the Clio service: its errors are handed to the caller's tracker.
    /// </summary>
    public class ResultClient : RestfulClient
    {
        private readonly IErrorTracker _tracker;

        public ResultClient(HttpClient client, IErrorTracker tracker) : base(client)
        {
            _tracker = tracker;
        }

        public override void TrackError(string error)
        {
            _tracker.TrackError(error);
        }
    }
}

namespace ClioClient.Requests.Objects
{
    using Calratix.Clio;
    using global::ClioService.Data;

    /// <summary>
    /// The object posted to Clio for one result.
    /// </summary>
    public class ClioResult
    {
        public int NetworkId { get; set; }
        public bool IsTesting { get; set; }
        public string Username { get; set; }
        public string ServiceType { get; set; }
        public string RequestType { get; set; }
        public PropertyType[] Properties { get; set; }

        /// <summary>
        /// Copies each field; Properties refers to the same array rather than a copy.
        /// </summary>
        public static ClioResult From(IClioResultProcessor result)
        {
            return new ClioResult
            {
                NetworkId = result.NetworkId,
                IsTesting = result.IsTesting,
                Username = result.Username,
                ServiceType = result.ServiceType,
                RequestType = result.RequestType,
                Properties = result.Properties,
            };
        }
    }
}

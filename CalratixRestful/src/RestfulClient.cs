/*
 * Sends XML bodies by HTTP POST without waiting for the reply, and reports send failures and any
 * status other than 202 Accepted through an error hook that subclasses supply. The generic
 * overload serializes an object to XML, then hands the text to the string overload.
 */
namespace Calratix.Restful
{
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using Calratix.Serialization.Tools;

    public abstract class RestfulClient
    {
        private readonly HttpClient _httpClient;

        public abstract void TrackError(string error);

        public RestfulClient(HttpClient client)
        {
            _httpClient = client;
        }

        public bool Post(string resource, string argument)
        {
            // The send is not awaited, so TrackError may run on another thread after Post has
            // returned.
            _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, resource)
            {
                Content = new StringContent(argument, Encoding.UTF8, "application/xml")
            })
            .ContinueWith((responseTask) =>
            {
                // Faulted or canceled tasks have no Result, so this check must come before reading
                // the response.
                if (responseTask.Status != TaskStatus.RanToCompletion)
                {
                    TrackError($"Request failed: {responseTask.Exception?.GetBaseException().Message ?? "canceled"}");
                    return;
                }

                if (responseTask.Result.StatusCode != HttpStatusCode.Accepted)
                {
                    TrackError($"Status code: {responseTask.Result.StatusCode}");
                }
                responseTask.Result.RequestMessage?.Dispose();
                responseTask.Result.Dispose();
            });

            // True means only that the request was started; the reply status, or the failure to
            // send, reaches TrackError and never the caller.
            return true;
        }

        public bool Post<T>(string resource, T argument)
        {
            XmlSerializer<T> serializer = new XmlSerializer<T>(argument);
            if (!serializer.Serialize())
            {
                // When serialization fails, nothing is sent and TrackError is not called.
                return false;
            }

            return Post(resource, serializer.Result);
        }
    }
}

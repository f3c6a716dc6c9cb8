/*
 * Static HTTP helpers that build clients from the "upload" named client of the factory set by
 * GlobalSettings.Initialize. The GET helpers report failures as sentinel strings rather than
 * exceptions, and IsErrorResponse and IsNetworkErrorResponse recognize those strings. PostRequest
 * reports failure as a "{success:false}" body. The signed-in user's name and password go into an
 * Authorization header with a custom scheme. Ipv4ToIpv6 rewrites literal IPv4 URIs, and
 * TestEndpoint probes a URL through a platform service with a 5-second limit.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using BinderApp.Interfaces;
using System.Net;

namespace BinderApp.Helpers
{
    public static class NetworkHelper
    {
        public static IHttpClientFactory Client { get; set; }

        /// <summary>
        /// Returns the body on a 2xx response, "520" on any other status, "Network Error" on
        /// HttpRequestException, and "404" on any other exception, including a timeout
        /// cancellation. timeoutSpan is in seconds and applies only when hasTimeout is true. Each
        /// call configures a fresh client from the factory.
        /// </summary>
        public static async Task<string> GetRequest(string url, string path, bool requiresAuth, bool hasTimeout = false, int timeoutSpan = 4)
        {
            HttpClient uploadClient = Client.CreateClient("upload");
            if (hasTimeout)
            {
                uploadClient.Timeout = TimeSpan.FromSeconds(timeoutSpan);
            }
            uploadClient.BaseAddress = new Uri(url);
            uploadClient.DefaultRequestHeaders.Accept.Clear();
            uploadClient.DefaultRequestHeaders.Accept.Add(new  MediaTypeWithQualityHeaderValue("application/json"));
            // The non-short-circuit & evaluates both sides; the header is added only when both are
            // true.
            if (GlobalSettings.Instance.IsUserLoggedIn & requiresAuth)
            {
                var authValue = new AuthenticationHeaderValue("Calratix",
                "username=" + GlobalSettings.Instance.SignedUser.Username + ";password=" + GlobalSettings.Instance.SignedUser.Password);

                uploadClient.DefaultRequestHeaders.Authorization = authValue;
            }

            try
            {
                var response = await uploadClient.GetAsync(path).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                else
                {
                    return "520";
                }
            }
            catch (HttpRequestException)
            {
                return "Network Error";
            }
            catch (Exception)
            {
                return "404";
            }
        }

        public static async Task<string> GetRequestFix(string url, string path, bool requiresAuth, bool hasTimeout = false, int timeoutSpan = 4)
        {
            HttpClient uploadClient = Client.CreateClient("upload");
            if (hasTimeout)
            {
                uploadClient.Timeout = TimeSpan.FromSeconds(timeoutSpan);
            }
            uploadClient.BaseAddress = new Uri(url);
            uploadClient.DefaultRequestHeaders.Accept.Clear();
            uploadClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (GlobalSettings.Instance.IsUserLoggedIn & requiresAuth)
            {
                var authValue = new AuthenticationHeaderValue("Calratix",
                    "username=" + GlobalSettings.Instance.SignedUser.Username + ";password=" + GlobalSettings.Instance.SignedUser.Password);

                uploadClient.DefaultRequestHeaders.Authorization = authValue;
            }

            // Cancelled or faulted requests and non-2xx responses become "520" without throwing.
            // The continuation yields an inner task that reads the body.
            var response = uploadClient.GetAsync(path).ContinueWith(r =>
            {
                if (r.Status != TaskStatus.Canceled && r.Status != TaskStatus.Faulted && r.Result.IsSuccessStatusCode)
                {
                    return r.Result.Content.ReadAsStringAsync();
                }
                else
                {
                    return Task.FromResult("520");
                }
            });

            // Blocks a pool thread for up to timeoutSpan + 1 seconds. WaitAny returns 0 if the
            // request task finished and -1 otherwise. This limit applies even when hasTimeout is
            // false, so by default the call gives up after 4 + 1 = 5 seconds.
            var response_timeout = Task.Run(() => Task.WaitAny(new Task[] { response }, 
                                                    TimeSpan.FromSeconds(timeoutSpan + 1)));

            await Task.WhenAny(response_timeout);

            if(response_timeout.Result == 0)
            {
                // The outer task has finished, so Result returns the inner read task without
                // blocking, and awaiting it gives the body or "520".
                return await response.Result;
            }
            else
            {
                return "520";
            }
        }


        /// <summary>
        /// Sends each tuple as a multipart form field, with Item1 as the value and Item2 as the
        /// field name. SignedUser must be set even though login is not checked. A 401 response or
        /// any exception returns "{success:false}", and any other status returns the raw body.
        /// </summary>
        public static async Task<string> PostRequest(string url, IEnumerable<(string, string)> values)
        {
            HttpClient uploadClient = Client.CreateClient("upload");

            var authValue = new AuthenticationHeaderValue("Calratix",
            "username=" + GlobalSettings.Instance.SignedUser.Username + ";password=" + GlobalSettings.Instance.SignedUser.Password);

            uploadClient.DefaultRequestHeaders.Authorization = authValue;

            var content = new MultipartFormDataContent();
            if (values != null)
            {
                foreach ((string, string) item in values)
                {
                    content.Add(new StringContent(item.Item1), item.Item2);
                }
            }
            try
            {
                HttpResponseMessage response = await uploadClient.PostAsync(url, content);
                string res_string = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return "{success:false}";
                }
                return res_string;
            }
            catch
            {
                return "{success:false}";
            }
        }

        /// <summary>
        /// Matches the GET helpers' sentinel strings. res must be non-null, because
        /// IsNetworkErrorResponse calls Contains on it.
        /// </summary>
        public static bool IsErrorResponse(string res)
        {
            return res == "404"
                   || res == "520"
                   || IsNetworkErrorResponse(res);
        }

        public static bool IsNetworkErrorResponse(string res)
        {
            return res.Contains("Network Error");
        }

        public static Uri Ipv4ToIpv6(Uri uri)
        {
            return new Uri(
                string.Format(
                "{0}://[{1}]:{2}{3}", 
                uri.Scheme, 
                IPAddress.Parse(uri.Host).MapToIPv6(), 
                uri.Port, 
                uri.LocalPath
                )
            );
        }

        public static async Task<bool> TestEndpoint(string url)
        {
            var test_endpoint = Xamarin.Forms.DependencyService.Get<IEndpointTest>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance);

            var resultOk = test_endpoint.TestEndpoint(url);

            // WhenAny returns whichever task finished first. Only the probe is a Task<bool>,
            // because Task.Delay's task is not, so the type check tells the two apart. A timeout
            // gives false without cancelling the probe.
            if(await Task.WhenAny(resultOk, Task.Delay(TimeSpan.FromSeconds(5))) is Task<bool> && await resultOk)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

/*
 * Makes the app's server calls: it turns a network ID into connection URLs, picks a local or
 * global endpoint, checks credentials, license and picture counts, reads transactions and uploads
 * files. The chosen endpoint is stored on GlobalSettings.Instance, so SetDatabaseEndpoint must
 * succeed before any call that builds its URL from BinderEndPointUrl. UploadFiles gathers the
 * loose .jpg files, and any matching PDFs, into a new transaction folder, saves the transaction
 * and queues it. UploadImage then sends one file and deletes it once the server confirms. Most
 * failures come back as sentinel results, LastServerError or analytics events rather than
 * exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using BinderApp.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Segment;
using Segment.Model;
using Xamarin.Forms;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace BinderApp.Helpers
{
    static class ServerController
    {
        private const string NETWORK_ID_URL = "http://appgw.gateway.example:3042/connection/{0}?app=binder";

        private const string CRM_LICENSE_URL = "https://www.vendor.example/webapi/generics/BinderService?id=";

        public static async Task<(string, string)> CheckNetworkId(string networkID)
        {
            string json = await NetworkHelper.GetRequest(string.Format(NETWORK_ID_URL, networkID), "", false);
            if (!NetworkHelper.IsErrorResponse(json))
            {
                try
                {
                    JObject jsonObject = JObject.Parse(json);
                    if ((bool) jsonObject["extensions"])
                    {
                        return ($"{jsonObject["connection"]},{jsonObject["local"]}", jsonObject["company"].ToString());
                    }
                    else
                    {
                        return ("NotCompatible", jsonObject["company"].ToString());
                    }
                }
                catch
                {
                    return (null, null);
                }
            }
            return (null, null);
        }

        public static async Task<bool> SetDatabaseEndpoint(string urls)
        {
            // The endpoint is cleared first, so if neither ping answers, it stays empty and the
            // method returns false.
            GlobalSettings.Instance.BinderEndPointUrl = "";

            // urls must contain at least one comma: part 0 is the global URL and part 1 the local
            // one. The trailing slash lets relative paths such as "ping" and "login" be appended
            // directly.
            Uri urlGlobal = new Uri(urls.Split(',')[0] + "/");
            Uri urlLocal = new Uri(urls.Split(',')[1] + "/");

            if (urlLocal.AbsoluteUri.Contains("0.0.0.0:0"))
            {
                urlLocal = urlGlobal;
                GlobalSettings.Instance.IsLocalEndpoint = false;
            }

            // IPv4 hosts are rewritten by Ipv4ToIpv6 before they are passed to SetClientType or
            // pinged.
            if (urlGlobal.HostNameType == UriHostNameType.IPv4)
            {
                urlGlobal = NetworkHelper.Ipv4ToIpv6(urlGlobal);
            }

            if (urlLocal.HostNameType == UriHostNameType.IPv4)
            {
                urlLocal = NetworkHelper.Ipv4ToIpv6(urlLocal);
            }

            GlobalSettings.Instance.SetClientType(urlGlobal, urlLocal);

            string pong;

            // The local URL is pinged first and is chosen if it answers exactly "pong".
            if (Device.RuntimePlatform == Device.Android)
            {
                pong = await NetworkHelper.GetRequestFix(urlLocal.AbsoluteUri, "ping", false);
            }
            else
            {
                pong = await NetworkHelper.GetRequestFix(urlLocal.AbsoluteUri, "ping", false);
            }

            // check local connection
            if (pong == "pong")
            {
                GlobalSettings.Instance.BinderEndPointUrl =  urlLocal.AbsoluteUri;
                GlobalSettings.Instance.IsLocalEndpoint = true;
            }
            else
            {
                // Falls back to the global URL. If this ping also fails, BinderEndPointUrl stays
                // empty.
                pong = await NetworkHelper.GetRequest(urlGlobal.AbsoluteUri, "ping", false);

                // check global connection
                if (pong == "pong")
                {
                    GlobalSettings.Instance.BinderEndPointUrl = urlGlobal.AbsoluteUri;
                    GlobalSettings.Instance.IsLocalEndpoint = false;
                }
            }

            // These calls run only after BinderEndPointUrl and IsLocalEndpoint have been settled.
            GlobalSettings.Instance.SetConnectionType();
            await GlobalSettings.Instance.CheckUploadUsingNativePlatform();

            // True only when one of the two pings answered.
            return GlobalSettings.Instance.BinderEndPointUrl != "";
        }

        /// <summary>
        /// Posts to login with no body and returns the response's success flag. A network error,
        /// bad JSON or a missing flag all give false.
        /// </summary>
        public static async Task<bool> CheckCredentials()
        {
            try 
            {
                string result = await NetworkHelper.PostRequest(GlobalSettings.Instance.BinderEndPointUrl + "login", null);
                return (bool)JObject.Parse(result).GetValue("success");
            } 
            catch (Exception) 
			{
                return false;
            }
        }

        /// <summary>
        /// Returns the total count from stats, or -1 for an error response or unreadable JSON. Only
        /// JsonReaderException is caught, so other failures, such as a missing total field,
        /// propagate to the caller.
        /// </summary>
        public async static Task<int> CheckPicturesAttached()
        {    
            string json = await NetworkHelper.GetRequest(GlobalSettings.Instance.BinderEndPointUrl ?? "", "stats", true, false, 4);
            if (!NetworkHelper.IsErrorResponse(json))
            {
                try
                {
                    return (int)JObject.Parse(json)["total"];
                }
                catch (JsonReaderException)
                {
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Queries the license service for the current NetworkID and returns whether the service is
        /// licensed along with the picture amount. A non-success status or any exception is sent to
        /// analytics and gives (false, 0).
        /// </summary>
        public async static Task<(bool, int)> CheckLicense()
        {
            HttpClient client = NetworkHelper.Client.CreateClient("upload");
            // The request below uses an empty relative path, so it goes to this base address with
            // the ID appended.
            client.BaseAddress = new Uri(CRM_LICENSE_URL + GlobalSettings.Instance.NetworkID);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            try
            {
                // Because of ConfigureAwait(false), the rest of this method may run off the UI
                // thread.
                HttpResponseMessage response = await client.GetAsync("").ConfigureAwait(false);
            
                if (response.IsSuccessStatusCode)
                {
                    System.IO.Stream dataObject = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            
                    using (var sr = new System.IO.StreamReader(dataObject))
                    using (var reader = new JsonTextReader(sr))
                    {
                        var serializer = new JsonSerializer();
                        // The body is a JSON string whose content is itself JSON. It is read as a
                        // string first, and its double quotes are turned into single quotes, which
                        // Json.NET still accepts, before the second parse. For example,
                        // {"data":{...}} becomes {'data':{...}}.
                        var jsonResult = serializer.Deserialize<string>(reader).Replace("\"", "'");
                        JSONResponse responseObject = JsonConvert.DeserializeObject<JSONResponse>(jsonResult);

                        // bool.Parse, int.Parse or a missing field throws here, and the catch
                        // below turns that into (false, 0).
                        bool license = bool.Parse(((JObject)responseObject.data)["hasbinderservice"].ToString());
                        int pictures = int.Parse(((JObject)responseObject.data)["amountpictures"].ToString());
                        
                        return (license, pictures);
                    }
                }
                else
                {
                    Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "CRM License Error", new Properties() 
                    {
                        {
                            "Error Type" , "Status Code: " + response.StatusCode
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "CRM License Error", new Properties() 
                {
                    {
                        "Error Type" , "Json parsing error: " + e.Message
                    }
                });
            }

            return (false, 0);
        }

        /// <summary>
        /// Reads the items of one transaction number and returns them as Transaction objects.
        /// </summary>
        public async static Task<ObservableCollection<Transaction>> GetTransactionItems(string transactionId)
        {
            string json = await NetworkHelper.GetRequest(GlobalSettings.Instance.BinderEndPointUrl ?? "", "transaction/" + transactionId, true, true, 20);
            if (!NetworkHelper.IsErrorResponse(json))
            {
                try
                {
                    ObservableCollection<Transaction> results = new ObservableCollection<Transaction>();
                    JArray jsonArray = JArray.Parse(json);
                    foreach (JObject jsonTransaction in jsonArray.Children<JObject>())
                    {
                        // Each array element becomes one Transaction that carries the requested
                        // number. Properties other than those handled below are ignored.
                        Transaction transaction = new Transaction { TransactionNumber = transactionId };
                        foreach (JProperty property in jsonTransaction.Properties())
                        {
                            if (property.Name == "type")
                            {
                                transaction.TransactionAbbr = (string)property.Value;
                                // The type abbreviation is kept, and it is also mapped to a
                                // document name.
                                transaction.TransactionType = Helper.GetDocumentNameByAbbr((string)property.Value);
                            }
                            else if (property.Name == "id")
                            {
                                transaction.TransactionGuid = (string)property.Value;
                            }
                            else if (property.Name == "date")
                            {
                                try
                                {
                                    transaction.TransactionDate = DateTime.Parse((string)property.Value);
                                }
                                catch (Exception)
                                {
                                    // An unparseable date falls back to the current time instead
                                    // of failing the whole list.
                                    transaction.TransactionDate = DateTime.Now;
                                }
                            }
                            else if (property.Name == "entity")
                            {
                                transaction.Entity = (string)property.Value;
                            }
							else if (property.Name == "location")
							{
								// Both entity and location write Entity, so whichever appears
								// later in the object wins.
								transaction.Entity = (string)property.Value;
                            }
                        }
                        results.Add(transaction);
                    }
                    return results;
                }
                catch (JsonReaderException e)
                {
                    // A malformed body stores the parser message in LastServerError and returns an
                    // empty collection.
                    LastServerError = e.Message;
                    return new ObservableCollection<Transaction>();
                }
            }
            // An error response is stored as it is. Callers need LastServerError to tell a failure
            // apart from a transaction with no items.
            LastServerError = json;
            return new ObservableCollection<Transaction>();
        }

        /// <summary>
        /// Moves every top-level .jpg in the upload folder into a subfolder named after the new
        /// transaction's Identifier. The transaction is then listed first, saved and pushed for
        /// upload. Because the search covers the top level only, files already moved into
        /// subfolders are not picked up again.
        /// </summary>
        public async static Task UploadFiles() 
        {
            TransactionUpload trans = new TransactionUpload();

            string folder = GlobalSettings.Instance.UploadPictureFolder + "/" + trans.Identifier + "/";
            System.IO.Directory.CreateDirectory(folder);

            int count = 0;
            foreach (string file in System.IO.Directory.EnumerateFiles(GlobalSettings.Instance.UploadPictureFolder + "/", "*.jpg", System.IO.SearchOption.TopDirectoryOnly))
            {
                // fileName is the full path without its extension. It is used to find the matching
                // .pdf and the file with no extension.
                string fileName = Helper.GetFullPathWithoutExtension(file);
                bool isPdf = System.IO.File.Exists(fileName + ".pdf");
                string copyName = "";
                // A .jpg with a matching .pdf keeps its own name. Any other .jpg is renamed
                // image1, image2 and so on in enumeration order. For example, a.jpg, b.jpg and
                // b.pdf become image1.jpg, b.jpg and b.pdf, and b.pdf is queued instead of b.jpg.
                if (!isPdf)
                {
                    count += 1;
                    copyName = $"image{count}";
                } else
                {
                    copyName = System.IO.Path.GetFileNameWithoutExtension(file);
                }
                
                string dest = folder + copyName + ".jpg";
                // Moves the file at the same path without an extension into the folder under
                // copyName, unless a file with that name is already there.
                if (!System.IO.File.Exists(folder + copyName))
                {
                    System.IO.File.Move(fileName, folder + copyName);
                }
                
                if (!System.IO.File.Exists(dest))
                {
                    System.IO.File.Move(file, dest);
                }
                
                // For a PDF pair, the PDF is the file that gets uploaded. The moved .jpg stays
                // beside it, and UploadImage deletes it after a successful upload.
                if (isPdf)
                {
                    System.IO.File.Move(fileName + ".pdf", folder + copyName + ".pdf");
                    dest = folder + copyName + ".pdf";
                }

                trans.UploadFiles.Add(dest); 
            }

            foreach (string image in trans.UploadFiles)
            {
                trans.TransactionUploadItemList.Add(TransactionUploadItem.CreateNew(image, trans, false));
            }

            trans.InitialItemsCount = trans.TransactionUploadItemList.Count();

            // Inserted at index 0 so the newest transaction comes first. It is saved to the
            // database before it is queued.
            GlobalSettings.Instance.TransactionUploadList.Insert(0, trans);
            await GlobalSettings.Instance.DatabaseHelper.SaveTransactionAsync(trans);
            GlobalSettings.Instance.PushTransaction(trans);
        }

        /// <summary>
        /// On a thread-pool task, resets the pending items of every listed transaction and queues
        /// them again.
        /// </summary>
        public static Task UploadPendingItems()
        {
            return Task.Run(() => 
            {
                foreach (TransactionUpload transaction in GlobalSettings.Instance.TransactionUploadList)
                {
                    transaction.ResetPendingItems();
                    GlobalSettings.Instance.PushTransaction(transaction);
                }
            });
        }

        public static Task UploadRecentPendingItems()
        {
            return Task.Run(() =>
            {
                foreach (TransactionUpload transaction in GlobalSettings.Instance.TransactionUploadList)
                {
                    // Only transactions at most 3 days old are queued again: one stamped 2.5 days
                    // ago is included, one stamped 3.1 days ago is not.
                    if ((DateTime.Now - transaction.TimeStamp).TotalDays <= 3)
                    {
                        transaction.ResetPendingItems();
                        GlobalSettings.Instance.PushTransaction(transaction);
                    }
                }
            });
        }

        /// <summary>
        /// Carries everything UploadImage needs for one file. Being a struct, it is copied when
        /// passed.
        /// </summary>
        public struct UploadJob
        {
            public string Path { get; set; }
            public string ImageName { get; set; }
            public string TransactionType { get; set; }
            public string Guid { get; set; }
            public string TransactionID { get; set; }
            public string TransactionNumber { get; set; }
            public string SearchString { get; set; }
        }

        public async static Task<bool> UploadImage(UploadJob job)
        {
            // For example, type T and guid G post to the endpoint followed by attachment/T/G; the
            // endpoint already ends with a slash.
            string url = GlobalSettings.Instance.BinderEndPointUrl + "attachment/" + job.TransactionType + "/" + job.Guid;

            // The status is set to Uploading before any file or network work starts.
            GlobalSettings.Instance.UpdateUploadItemStatus(job.TransactionID, job.ImageName, Status.Uploading);
            try
            {
                var bytes = System.IO.File.ReadAllBytes(job.Path);
                // Size in MB for analytics: for example, 2,621,440 bytes gives 2.50.
                float sizeInMB = bytes.Length / 1048576.0f;
                // Get the URI of the remote resource
                HttpClient client = NetworkHelper.Client.CreateClient("upload");
                MultipartFormDataContent content = new MultipartFormDataContent();
                // The signed-in user's name and password are set in the Authorization header of
                // this client's default headers.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Calratix", "username=" + GlobalSettings.Instance.SignedUser.Username + ";password=" + GlobalSettings.Instance.SignedUser.Password);
                // The part's file name is ImageName plus the source file's extension: for example,
                // image1 with a .pdf path gives image1.pdf.
                content.Add(new ByteArrayContent(bytes), "attachmentFile", job.ImageName + System.IO.Path.GetExtension(job.Path));
                content.Add(new StringContent(job.SearchString), "searchString");

                HttpResponseMessage response = await client.PostAsync(url, content);

                string responseString = await response.Content.ReadAsStringAsync();

                // A non-success status is tracked together with the response body, and the method
                // returns false.
                if (!response.IsSuccessStatusCode)
                {
                    Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Upload Fail", new Properties() 
                    {
                        {
                            "Transaction Type" , job.TransactionType
                        },
                        {
                            "Error Type" , "Server Error"
                        },
                        {
                            "Aditional Info" , responseString ?? ""
                        }
                    });

                    return false;
                }

                JObject responseObject = null;
                try
                {
                    responseObject = JObject.Parse(responseString);
                }
                catch (Exception)
                {
                    // A body that is not JSON returns false without sending an analytics event.
                    return false;
                }

                // If the success field is missing, this cast throws, and the outer catch turns
                // that into false.
                bool success = (bool)responseObject.GetValue("success");

                if (success)
                {
                    GlobalSettings.Instance.UpdateUploadItemStatus(job.TransactionID, job.ImageName, Status.Success);
                    
                    // After success, the uploaded file and its companions are deleted: the .jpg
                    // beside an uploaded .pdf, and the path without extension if it exists.
                    System.IO.File.Delete(job.Path);

                    string fileName = Helper.GetFullPathWithoutExtension(job.Path);

                    if (job.Path.EndsWith(".pdf") && System.IO.File.Exists(fileName + ".jpg"))
					{
                        System.IO.File.Delete(fileName + ".jpg");
                    }

                    if (System.IO.File.Exists(fileName))
					{
                        System.IO.File.Delete(fileName);
                    }

                    Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Uploaded", new Properties() 
                    {
                        {
                            "Username", GlobalSettings.Instance.SignedUser.Username
                        },
                        {
                            "Transaction Type", job.TransactionType
                        },
                        {
                            "Transaction Number", job.TransactionNumber
                        },
                        {
                            "File Type", System.IO.Path.GetExtension(job.Path)
                        },
                        {
                            "Size(MB)", sizeInMB.ToString("0.00")
                        },
                        {
                            "Network type", GlobalSettings.Instance.ConnectivityManager.GetActiveNetworkProfile().ToString()
                        }
                    });


                    Reporting.PostUploadSuccess(job.TransactionType);
                    return true;
                }
                else
                {
                    // notFound records Status.NotFound and returns true, while other server errors
                    // return false. If error is absent, ToString on null throws, and the outer
                    // catch returns false.
                    if (responseObject.GetValue("error").ToString() == "notFound")
					{
						GlobalSettings.Instance.UpdateUploadItemStatus(job.TransactionID, job.ImageName, Status.NotFound);

                        Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Upload Fail", new Properties()
                        {
                            {
                                "Transaction Type" , job.TransactionType
                            },
                            {
                                "Error Type" , "Server Error (Not Found)"
                            }
                        });

                        return true;
                    }

                    Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Upload Fail", new Properties() 
                    {
                        {
                            "Transaction Type" , job.TransactionType
                        },
                        {
                            "Error Type" , "Server Error"
                        },
                        {
                            "Aditional Info" , responseObject.ToString() ?? ""
                        }
                    });

                    return false;
                }
            }
            catch (Exception e)
            {
                Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Upload Fail", new Properties() 
                {
                    {
                        "Transaction Type" , job.TransactionType
                    },
                    {
                        "Error Type" , "Application Error " + e.Message
                    }
                });
                return false;
            }
        }

        /// <summary>
        /// Hides retry while the processor still has work or uploading is not allowed. Otherwise,
        /// retry is shown when any transaction is Failed or WaitingToStart.
        /// </summary>
        public static bool IsRetryVisible()
        {
            if (GlobalSettings.Instance.UploadProcessor.Uploading || !GlobalSettings.Instance.ConnectivityManager.CanUploadImage())
			{
                return false;
            }
            return GlobalSettings.Instance.TransactionUploadList.Any((item) => item.UploadStatusEnum == Status.Failed || item.UploadStatusEnum == Status.WaitingToStart);
        }

        /// <summary>
        /// Holds the last failure text from GetTransactionItems. It is not cleared when a later
        /// call succeeds.
        /// </summary>
        public static string LastServerError { get; set; } = "";
    }
}

/*
 * Carries the details of one file upload as JSON. It also holds a TaskCompletionSource that is
 * left out of the JSON and lets a waiter learn the outcome of the upload.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BinderApp.Models
{
    public class TransactionUpdateInfo
    {
        public string GUID { get; set; }
        public string Identifier { get; set; }
        public string ImageName { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
        public string TransactionType { get; set; }
        public string SearchString { get; set; }
        public Status Status { get; set; }
        public string PictureSize { get; set; }
        public uint TaskID { get; set; }
        public string ServerResponse { get; set; }
        [JsonIgnore]
        public TaskCompletionSource<bool> TaskCompletionSource { get; private set; }

        /// <summary>
        /// When createTask is false, TaskCompletionSource stays null, so a caller must check it
        /// before completing it. ServerResponse starts as an empty string rather than null.
        /// </summary>
        public TransactionUpdateInfo(bool createTask = true)
        {
            if (createTask)
                TaskCompletionSource = new TaskCompletionSource<bool>();

            ServerResponse = "";
        }

        public string GetSerialized()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static TransactionUpdateInfo Deserialize(string transaction)
        {
            return JsonConvert.DeserializeObject<TransactionUpdateInfo>(transaction);
        }
    }
}

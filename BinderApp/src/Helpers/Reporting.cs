/*
 * Reports a successful picture upload to the Clio queue and records Clio posting errors as Segment
 * analytics events. PostUploadSuccess builds an UploadPictureResult from the current network id
 * and user, and passes a new Reporting as the error tracker for that post. UploadPictureResult
 * supplies the service type, the request type and two named properties on top of the shared fields
 * that ClioResultProcessorBase keeps.
 */
using BinderApp.Models;
using Calratix.Clio;
using BinderApp.i18n;

namespace BinderApp.Helpers
{
    class Reporting : IErrorTracker
    {
        /// <summary>
        /// Passed to Segment.Analytics.Initialize by GlobalSettings.Initialize.
        /// </summary>
        public const string SegmentKey = "YOUR_SEGMENT_WRITE_KEY";

        /// <summary>
        /// NetworkID must parse as an int, or int.Parse throws before anything is posted.
        /// is_testing is always false here.
        /// </summary>
        public static void PostUploadSuccess(string transactionType)
        {
            GlobalSettings.Instance.Clio.Post(new UploadPictureResult(
                    network_id: int.Parse(GlobalSettings.Instance.NetworkID),
                    username: GlobalSettings.Instance.SignedUser.Username,
                    transactionType: transactionType,
                    is_testing: false),
            new Reporting());
        }

        /// <summary>
        /// Records the error text as a "ClioErrorPost" event under the current NetworkID.
        /// </summary>
        public void TrackError(string error)
        {
            Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "ClioErrorPost", new Segment.Model.Properties()
            {
                { "Error Message", error },
            });
        }
    }

    /// <summary>
    /// Keeps the network id, user and testing flag shared by Clio results. Subclasses supply the
    /// service type, the request type and the properties.
    /// </summary>
    public abstract class ClioResultProcessorBase : IClioResultProcessor
    {
        public int NetworkId { get; set; }
        public bool IsTesting { get; set; }
        public string Username { get; set; }

        public ClioResultProcessorBase(int network_id, string username, bool is_testing)
        {
            this.NetworkId = network_id;
            this.Username = username;
            this.IsTesting = is_testing;
        }

        public abstract string ServiceType { get; }

        public abstract string RequestType { get; }

        public abstract ClioService.Data.PropertyType[] Properties { get; }
    }

    public class UploadPictureResult : ClioResultProcessorBase
    {
        public override string ServiceType => "BinderPictures";

        public override string RequestType => "PictureTaken";

        private string transactionType;


        public UploadPictureResult(int network_id, string username, string transactionType, bool is_testing)
            : base(network_id, username, is_testing)
        {
            this.transactionType = transactionType;
        }

        /// <summary>
        /// Builds a new array on every read, and NetworkId and IsTesting are not among these
        /// properties.
        /// </summary>
        public override ClioService.Data.PropertyType[] Properties => 
            new ClioService.Data.PropertyType[]
            {
                new ClioService.Data.PropertyType
                {
                    Name = "TransactionType",
                    Value = transactionType,
                },
                new ClioService.Data.PropertyType
                {
                    Name = "UserName",
                    Value = Username,
                },
            };

    }
}

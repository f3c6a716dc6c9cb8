/*
 * Contract for an upload service: status text, endpoint setup from GlobalSettings, start, and
 * queuing a transaction.
 */
using BinderApp.Helpers;
using BinderApp.Models;

namespace BinderApp.Interfaces
{
    public interface IUploadService
    {
        string GetUploadStatus();

        bool SetupEndPoint(GlobalSettings globalSettings);

        void Start();

        void PushTransaction(TransactionUpload transaction);
    }
}

/*
 * Callback contract for reporting the upload Status of one image within a transaction.
 */
using BinderApp.Models;

namespace BinderApp.Droid.UploadService
{
    public interface IServiceResponse
    {
        void SendTransactionUpdate(string id, string imageName, Status status);
    }
}

/*
 * Contract met by UploadProcessor: it queues a transaction's items, reports whether uploading is
 * active, and stops the queue.
 */
using BinderApp.Models;
using System.Threading;

namespace BinderApp.Helpers
{
    public interface IUploadProcessor
    {
        bool Uploading { get; }
        void Push(TransactionUpload transaction, CancellationToken cancellation);
        void Stop();
    }
}

/*
 * Runs a background upload queue. Push adds each Failed or WaitingToStart item of a transaction as
 * a job. A long-running Process loop takes each job, waits for a retry delay and a semaphore slot,
 * then starts the item. A continuation on the item's UploadTask frees the slot and either queues
 * the job again with a higher retry count or marks the item Failed. The queue length and _running
 * together drive Uploading.
 */
using BinderApp.Models;
using BinderApp.Helpers;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BinderApp.Helpers
{
    public class UploadProcessor: IUploadProcessor
    {
        private class Job
        {
            public TransactionUploadItem Item { get; set; }
            public int Retries { get; set; }
        }

        private readonly BlockingCollection<Job> _uploads;
        private readonly SemaphoreSlim _throttler;
        private static readonly TimeSpan _delay = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// At most 10 items upload at once. Each slot is released either in the continuation or in
        /// the catch below.
        /// </summary>
        private static readonly int _maxWorkingSet = 10;
        private static readonly int _maxRetries = 3;
        /// <summary>
        /// Counts jobs taken from the queue that have not yet finished. It is changed only through
        /// Interlocked.
        /// </summary>
        private int _running;

        public bool Uploading {
            get {
                return _uploads.Count != 0 || _running != 0;
            }
        }

        public UploadProcessor()
        {
            _uploads = new BlockingCollection<Job>();
            _throttler = new SemaphoreSlim(_maxWorkingSet, _maxWorkingSet);
            Task.Factory.StartNew(Process, TaskCreationOptions.LongRunning);
        }

        public void Push(TransactionUpload transaction, CancellationToken cancellation)
        {
            foreach (TransactionUploadItem item in transaction.TransactionUploadItemList.Where(x => x.Status == Status.Failed || x.Status == Status.WaitingToStart))
            {
                _uploads.Add(new Job
                {
                    Item = item
                }, cancellation);
            }
        }

        private async Task CanContinue(Job job)
        {
            // The delay grows with retries: a first attempt waits 1 ms, retry 1 waits 100 ms, and
            // retry 3 waits 300 ms.
            await Task.Delay(job.Retries == 0 ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(_delay.TotalMilliseconds * job.Retries));
            await _throttler.WaitAsync();
        }

        private async Task Process()
        {
            try
            {
                foreach (var upload in _uploads.GetConsumingEnumerable())
                {
                    Interlocked.Increment(ref _running);
                    await CanContinue(upload);
                    try
                    {
                        upload.Item.Start();
                        upload.Item.UploadTask.ContinueWith(t =>
                        {
                            _throttler.Release();
                            // A job is tried at most four times. A failure at Retries 0 to 2
                            // queues it again, and a failure at Retries 3 marks the item Failed.
                            if (!t.Result && upload.Retries < _maxRetries)
                            {
                                upload.Retries += 1;
                                upload.Item.Reset();
                                _uploads.Add(upload);
                            } else if (!t.Result && upload.Retries >= _maxRetries)
                            {
                                GlobalSettings.Instance.UpdateUploadItemStatus(upload.Item.ParentIdentifier, upload.Item.ImageName, Status.Failed);
                            }
                            Interlocked.Decrement(ref _running);
                        });
                    }
                    catch (Exception)
                    {
                        _throttler.Release();
                        GlobalSettings.Instance.UpdateUploadItemStatus(upload.Item.ParentIdentifier, upload.Item.ImageName, Status.Failed);
                        Interlocked.Decrement(ref _running);
                    }
                }
            }
            catch (Exception )
            {
                // If the loop itself throws, a fresh loop is started so the queue keeps draining.
                Task.Factory.StartNew(Process, TaskCreationOptions.LongRunning);
            }
            
        }

        public void Stop()
        {
            // Ends GetConsumingEnumerable once the remaining jobs are taken. Any Add after this
            // throws.
            _uploads.CompleteAdding();
        }
    }
}

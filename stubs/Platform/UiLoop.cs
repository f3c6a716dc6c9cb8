// Part of the stand-in for Xamarin.Forms' phone platform: the one UI thread. Work posted to it runs in
// order; an exception that escapes posted work (an async void handler, say) is kept in Errors and
// reported, as a phone would report a crash, and the loop goes on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FormsPlatform
{
    public sealed class UiLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private int pending;
        private long lastDone = Stopwatch.GetTimestamp();

        public Thread Thread { get; }
        public List<Exception> Errors { get; } = new List<Exception>();
        public event Action<Exception> Error;

        public UiLoop()
        {
            Thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            Thread.Start();
        }

        public bool IsOnThread => Thread.CurrentThread == Thread;

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    lock (Errors)
                        Errors.Add(e);
                    Error?.Invoke(e);
                }
                finally
                {
                    Interlocked.Exchange(ref lastDone, Stopwatch.GetTimestamp());
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref pending);
            queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsOnThread)
                d(state);
            else
                Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown here.</summary>
        public void Invoke(Action action)
        {
            Invoke<object>(() => { action(); return null; });
        }

        public T Invoke<T>(Func<T> func)
        {
            if (IsOnThread)
                return func();
            var done = new TaskCompletionSource<T>();
            Post(_ =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until the UI thread has had nothing to do for the quiet time, or the longest wait
        /// has passed; answers whether it went quiet.
        /// </summary>
        public bool WaitIdle(int quietMilliseconds = 300, int maxMilliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < maxMilliseconds)
            {
                var sinceDone = Stopwatch.GetElapsedTime(Interlocked.Read(ref lastDone)).TotalMilliseconds;
                if (Volatile.Read(ref pending) == 0 && sinceDone >= quietMilliseconds)
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>Waits until the condition, read on the UI thread, holds; answers whether it did.</summary>
        public bool WaitFor(Func<bool> condition, int maxMilliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < maxMilliseconds)
            {
                if (Invoke(condition))
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }
    }
}

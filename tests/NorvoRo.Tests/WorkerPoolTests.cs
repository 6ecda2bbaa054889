/*
 * Exercises WorkerPool, whose DoWork, ProgressChanged and RunWorkerCompleted handlers get the
 * running BackgroundWorker as sender. The first test runs seven arguments on three workers
 * synchronously. The second starts two workers asynchronously, checks that a busy pool refuses
 * another run, and then cancels both.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Xunit;

namespace NorvoRo.Tests
{
    public class WorkerPoolTests
    {
        // The pool is started from a thread of its own, without a synchronization context, as in a console program
        static object OnThread(System.Func<object> run)
        {
            // The "not run" marker tells a thread that never assigned apart from a null return.
            object ret = "not run";
            var t = new Thread(() => ret = run());
            t.Start();
            Assert.True(t.Join(10000));
            return ret;
        }

        [Fact]
        public void RunPoolRunsEveryArgumentWithProgressAndResults()
        {
            var pool = new WorkerPool(3);
            var results = new ConcurrentDictionary<int, int>();
            int progress = 0;
            // Each argument reports progress once and returns its square, giving 7 progress events
            // and results 1 to 49.
            pool.DoWork += (s, e) => { int n = (int)e.Argument; ((BackgroundWorker)s).ReportProgress(50, n); e.Result = n * n; };
            pool.ProgressChanged += (s, e) => Interlocked.Increment(ref progress);
            // The squares are distinct, so seven completions give seven keys.
            pool.RunWorkerCompleted += (s, e) => results[(int)e.Result] = 1;

            Assert.Null(OnThread(() => pool.RunPool(new object[] { 1, 2, 3, 4, 5, 6, 7 })));
            Assert.False(pool.PoolIsBusy);
            // Events may still arrive after RunPool returns, so the test spins until all 7 of each
            // are counted.
            Assert.True(SpinWait.SpinUntil(() => results.Count == 7 && progress == 7, 5000));
            Assert.Equal(new[] { 1, 4, 9, 16, 25, 36, 49 }, results.Keys.OrderBy(k => k));
        }

        [Fact]
        public void CancelAllStopsAnAsyncPoolAndABusyPoolRefusesAnotherRun()
        {
            var pool = new WorkerPool(2);
            int runs = 0, cancelled = 0;
            pool.DoWork += (s, e) =>
            {
                Interlocked.Increment(ref runs);
                var w = (BackgroundWorker)s;
                // Each worker waits until cancellation is requested, so both stay busy until
                // CancelAll; setting e.Cancel then makes the completion report Cancelled.
                SpinWait.SpinUntil(() => w.CancellationPending, 10000);
                e.Cancel = true;
            };
            pool.RunWorkerCompleted += (s, e) => { if (e.Cancelled) Interlocked.Increment(ref cancelled); };

            OnThread(() => pool.RunPoolAsync(new object[] { 1, 2 }));
            Assert.True(pool.PoolIsBusy);
            Assert.Null(pool.RunPool(new object[] { 3 }));   // busy: returns at once and runs nothing
            pool.CancelAll();
            Assert.True(SpinWait.SpinUntil(() => !pool.PoolIsBusy && cancelled == 2, 5000));
            // A runs count of 2 shows that argument 3 was never started.
            Assert.Equal(2, runs);
        }
    }
}

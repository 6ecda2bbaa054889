using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorvoRo.Helpers;
using System.ComponentModel;

namespace NorvoRo
{
    /// <summary>
    /// Spreads a batch of task arguments across BackgroundWorkers. Every worker event is re-raised
    /// on the pool's own events, with the worker as sender.
    /// </summary>
    public class WorkerPool
    {
        public delegate object TaskFunction(object arg);

        private int _PoolCount = 10;
        private bool _isBusy = false;


        /// <summary>
        /// Indicates whether the pool of BackgroundWorker is busy running a task
        /// function.
        /// </summary>
        public bool PoolIsBusy
        {
            // Also true while RunPool is still dispatching, before any worker has started.
            get
            {
                bool ret = _isBusy;
                foreach (BackgroundWorker bw in _pool)
                {
                    if (bw == null) { continue; }
                    if (bw.IsBusy)
                    {
                        ret = true;
                        break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns or sets the number of BackgroundWorker threads in the
        /// pool.
        /// </summary>
        public int PoolCount
        {
            get { return _PoolCount; }
            // The new size is used only when the next run builds its workers.
            set { _PoolCount = value; }
        }

        private BackgroundWorker[] _pool = new BackgroundWorker[0];

        public WorkerPool()
        {
        }

        public WorkerPool(int PoolCount)
        {
            _PoolCount = PoolCount;
        }
        public event EventHandler<System.ComponentModel.DoWorkEventArgs> DoWork;
        public event EventHandler<System.ComponentModel.RunWorkerCompletedEventArgs> RunWorkerCompleted;
        public event EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProgressChanged;

        void WorkerPool_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            Helpers.Helpers.InvokeEvent<System.ComponentModel.RunWorkerCompletedEventArgs>(null, RunWorkerCompleted, sender, e);
        }

        void WorkerPool_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Helpers.Helpers.InvokeEvent<System.ComponentModel.DoWorkEventArgs>(null, DoWork, sender, e);
        }

        void WorkerPool_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            Helpers.Helpers.InvokeEvent<System.ComponentModel.ProgressChangedEventArgs>(null, ProgressChanged, sender, e);
        }

        private void CreatePool()
        {
            _pool = new BackgroundWorker[PoolCount];
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = new BackgroundWorker();
                _pool[i].WorkerReportsProgress = true;
                _pool[i].WorkerSupportsCancellation = true;
                _pool[i].DoWork += new System.ComponentModel.DoWorkEventHandler(WorkerPool_DoWork);
                _pool[i].RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(WorkerPool_RunWorkerCompleted);
                _pool[i].ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(WorkerPool_ProgressChanged);
            }
        }
        /// <summary>
        /// Requests cancellation before disposing a busy worker. It leaves an empty array rather
        /// than null so that PoolIsBusy can always enumerate _pool.
        /// </summary>
        private void DestroyPool()
        {
            if (_pool != null)
            {
                for (int i = 0; i < _pool.Length; i++)
                {
                    if (_pool[i] != null)
                    {
                        if (_pool[i].IsBusy)
                        {
                            if (_pool[i].WorkerSupportsCancellation) { _pool[i].CancelAsync(); }
                        }
                        _pool[i].Dispose();
                    }
                }
                _pool = null;
                _pool = new BackgroundWorker[0];
            }
        }
        public void CancelAll()
        {
            if (_pool != null)
            {
                for (int i = 0; i < _pool.Length; i++)
                {
                    if (_pool[i] != null && _pool[i].IsBusy && _pool[i].WorkerSupportsCancellation)
                    {
                        _pool[i].CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// This method iterates at the given TaskArguments and runs pool of background workers for each argument.
        /// </summary>
        /// <param name="TaskArguments">List of object(s) to be passed to each task's function background thread.</param>
        public object RunPool(IEnumerable<Object> TaskArguments)
        {
            return RunPool(TaskArguments, true);
        }

        /// <summary>
        /// This method iterates at the given TaskArguments and runs pool of background workers for each argument.
        /// </summary>
        /// <param name="TaskArguments">List of object(s) to be passed to each task's function background thread.</param>
        public object RunPoolAsync(IEnumerable<Object> TaskArguments)
        {
            return RunPool(TaskArguments, false);
        }


        /// <summary>
        /// This method iterates at the given TaskArguments and runs pool of background workers for each argument.
        /// </summary>
        /// <param name="TaskArguments">List of object(s) to be passed to each task's function background thread.</param>
        /// <param name="WaitForCompletion">Indicates whether to return from this function only when all task functions are complete.<br></br>RunPool() does not return until all tasks are complete, but RunPoolAsync() will return immediately after all
        /// tasks are queued.</param>
        private object RunPool(IEnumerable<Object> TaskArguments, bool WaitForCompletion)
        {
            object ret = null;
            // A call made while a run is in progress does nothing and returns null. Every path
            // returns null.
            if (PoolIsBusy == false)
            {
                _isBusy = true; //the pool is not really busy yet; but we don't want multiple calls in a queue
                try
                {
                    // The arguments are enumerated exactly once, before any worker starts.
                    List<object> Tasks = new List<object>(TaskArguments);
                    CreatePool();
                    int j = 0;
                    int i = 0;

                    // j walks the workers round-robin, and i advances only when a worker accepts
                    // the argument. If dispatch throws, the same argument is retried on the next
                    // worker.
                    for (i = 0; i < Tasks.Count; )
                    {
                        try
                        {
                            if (_pool[j] != null && _pool[j].IsBusy == false)
                            {
                                _pool[j].RunWorkerAsync(Tasks[i]);
                                i++;
                            }
                            else
                            { System.Threading.Thread.Sleep(10); }
                            j++;
                            if (j >= _pool.Length) { j = 0; }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Pinger: " + ex.GetType().Name + "(" + ex.Message + ")");
                        }
                        // Called from the UI thread, a BackgroundWorker stops being busy only
                        // after its completion passes through the message loop. Without pumping
                        // here, workers would never free up.
                        if (Application.MessageLoop) { Application.DoEvents(); }

                    }
                    if (WaitForCompletion)
                    {
                        // DoEvents can run other UI handlers, including a new RunPool call, which
                        // returns at once because _isBusy is still set.
                        int IsAnyBusy = 1;
                        //block the thread until all worker threads are done
                        while(IsAnyBusy != 0)
                        {
                            if (Application.MessageLoop) { Application.DoEvents(); }
                            IsAnyBusy = 0;
                            foreach (BackgroundWorker bw in _pool)
                            {
                                if(bw == null) {continue;}
                                if(bw.IsBusy) {IsAnyBusy = 1;}
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(DateTime.Now + "   RunPool(): " + ex);
                }
                // Reached even after an exception, because the catch above swallows it.
                _isBusy = false;
            }
            return ret;
        }

    }
}

using System;
using System.Threading;
using System.ComponentModel;

namespace BRISANIA.Mediator
{
    /// <summary>Background task helper class.</summary>
    /// <typeparam name="TArg">Type of argument given to the task function.</typeparam>
    /// <typeparam name="TResult">Type of return value from the task function.</typeparam>
    public class BackgroundTaskManager<TArg,TResult>
    {
        #region Constructors

        /// <summary>Prepares a new instance of the BackgroundTaskManager class.</summary>
        public BackgroundTaskManager( ) { }

        /// <summary>Prepares a new instance of the BackgroundTaskManager class.</summary>
        /// <param name="taskFunc">Function to be called by the background worker.</param>
        /// <param name="completionAction">Function to call from UI thread when task function has completed.</param>
        public BackgroundTaskManager(Func<TArg, TResult> taskFunc, 
            Action<TResult> completionAction) 
        {
            TaskFunc = taskFunc;
            CompletionAction = completionAction;
        }

        #endregion

        #region Properties

        /// <summary>Function to be called by the background worker.</summary>
        public Func<TArg,TResult> TaskFunc { get; set;}

        /// <summary>Function to call from UI thread when task function has completed.</summary>
        /// <remarks>This value can be null when Background Task methods are called, or set to do nothing.</remarks>
        public Action<TResult> CompletionAction { get; set; }

        /// <summary>Handle that the user can specify.</summary>
        public AutoResetEvent CompletionWaitHandle { get; set; }

        /// <summary>Argument that will be supplied to task function.</summary>
        public object WorkerArgument { get; set; }
        #endregion

        #region Events

        /// <summary>Fires immediately before the RunWorkerAsync call is made.</summary>
        /// <remarks>Indicates that a background task is about to begin running.</remarks>
        public EventHandler<EventArgs> BackgroundTaskStarted;

        /// <summary>Fires when the task is complete.</summary>
        /// <remarks>Indicates that a scheduled background task is complete.</remarks>
        public EventHandler<EventArgs> BackgroundTaskCompleted;

        #endregion

        #region Methods

        /// <summary>Runs a background worker to do some task.</summary>
        public void RunBackgroundTask()
        {
            // Each call builds a new worker, so runs may overlap. Each run takes WorkerArgument as
            // it is at the moment it starts.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (sender, e) =>
                {
                    // WorkerArgument is an object. A value that does not cast to TArg throws here
                    // and arrives as e.Error in the completion handler.
                    e.Result = TaskFunc((TArg)e.Argument);
                };
            bw.RunWorkerCompleted += (sender, e) =>
                {
                    // Result is read only when Error is null, because reading Result after a
                    // failed run rethrows. The wait handle and the completed event still fire
                    // after a failure.
                    if (CompletionAction != null && e.Error == null)
                        CompletionAction((TResult)e.Result);
                    if (CompletionWaitHandle != null)
                        CompletionWaitHandle.Set();
                    if (BackgroundTaskCompleted != null)
                        BackgroundTaskCompleted(null, EventArgs.Empty);
                };

            // Raised synchronously on the calling thread with a null sender, before the worker
            // starts.
            if (BackgroundTaskStarted != null)
                BackgroundTaskStarted(null, EventArgs.Empty);

            bw.RunWorkerAsync(WorkerArgument);
        }
        #endregion
    }
}

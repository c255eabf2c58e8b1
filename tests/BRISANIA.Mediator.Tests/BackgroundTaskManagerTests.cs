/*
 * Runs a BackgroundTaskManager on its own: each test passes a worker function and a completion
 * action to the constructor, sets WorkerArgument, calls RunBackgroundTask and blocks on an event
 * or on CompletionWaitHandle for up to 5000 ms before asserting. This covers the success path and
 * the path where the worker throws.
 */
using System.Threading;
using Xunit;

namespace BRISANIA.Mediator
{
    /// <summary>Tests of <see cref="BackgroundTaskManager{TArg, TResult}"/> used on its own.</summary>
    public class BackgroundTaskManagerTests
    {
        #region Tests

        [Fact]
        public void RunBackgroundTask_HandsArgumentToTaskAndResultToCompletionAction()
        {
            int result = 0;
            bool started = false;
            ManualResetEvent completed = new ManualResetEvent(false);
            // The worker doubles its argument, so 21 should become 42 and reach the completion
            // action, which stores it in result.
            BackgroundTaskManager<int, int> manager = new BackgroundTaskManager<int, int>(arg => arg * 2, r => result = r);
            manager.WorkerArgument = 21;
            manager.BackgroundTaskStarted += (sender, e) => started = true;
            manager.BackgroundTaskCompleted += (sender, e) => completed.Set();

            manager.RunBackgroundTask();

            // WaitOne returns false on timeout, so this fails if BackgroundTaskCompleted was not
            // raised within five seconds; started and result are read only after this wait.
            Assert.True(completed.WaitOne(5000));
            Assert.True(started);
            Assert.Equal(42, result);
        }

        [Fact]
        public void RunBackgroundTask_SetsCompletionWaitHandleAfterCompletionAction()
        {
            string result = null;
            BackgroundTaskManager<string, string> manager = new BackgroundTaskManager<string, string>(arg => arg + " done", r => result = r);
            manager.WorkerArgument = "task";
            // The handle is assigned before RunBackgroundTask so the manager has it to signal once
            // the task finishes.
            manager.CompletionWaitHandle = new AutoResetEvent(false);

            manager.RunBackgroundTask();

            // result is read right after the handle is signalled, so "task done" must already be
            // stored when the handle is set.
            Assert.True(manager.CompletionWaitHandle.WaitOne(5000));
            Assert.Equal("task done", result);
        }

        [Fact]
        public void RunBackgroundTask_WhenTaskThrows_StillSignalsCompletion()
        {
            bool actionCalled = false;
            ManualResetEvent completed = new ManualResetEvent(false);
            // With WorkerArgument 0 the integer division throws DivideByZeroException inside the
            // worker.
            BackgroundTaskManager<int, int> manager = new BackgroundTaskManager<int, int>(arg => 1 / arg, r => actionCalled = true);
            manager.WorkerArgument = 0;
            manager.CompletionWaitHandle = new AutoResetEvent(false);
            manager.BackgroundTaskCompleted += (sender, e) => completed.Set();

            manager.RunBackgroundTask();

            Assert.True(manager.CompletionWaitHandle.WaitOne(5000));
            Assert.True(completed.WaitOne(5000));
            // Both the handle and the event must be signalled, yet the completion action must not
            // run, because the worker produced no result.
            Assert.False(actionCalled);
        }

        #endregion
    }
}

/*
 * Runs one long synchronous action on its own background thread and tracks its status from Created
 * through Started to Finished, Failed or Aborted. Start must be called once on a new task, and
 * Abort only while it is Started. The worker thread records the outcome and any exception, clears
 * its thread reference, and raises Finished on that thread whatever the outcome.
 */
namespace Server.Services.TaskSystem
{
    using System;
    using System.Threading;

    using Contracts.DTO;
    using Contracts.Utils;
    using TaskStatus = Contracts.DTO.TaskStatus;

    public class Task
    {
        /// <summary>
        /// Milliseconds Abort waits for the worker to exit on its own after the stop callback,
        /// before aborting the thread.
        /// </summary>
        private const int SLEEP_AFTER_STOP_ACTION = 100;

        private readonly Action<TaskAsyncResult> action;

        private readonly Action stopAction;
        /// <summary>
        /// Set by Start and cleared by the worker when it ends, so Abort skips Join and Abort once
        /// the work is over.
        /// </summary>
        private Thread thread;

        /// <param name="id">Уникальный id задачи</param>
        /// <param name="action">Синхронный, но длительный способ</param>
        /// <param name="stopAction">Способ, к-й останавливает action</param>
        /// <param name="resultContainer">Контейнер для возвращаемого результата.</param>
        public Task(long id, string userName, Action<TaskAsyncResult> action, Action stopAction, TaskAsyncResult resultContainer)
        {
            // stopAction may be null, in which case Abort goes straight to aborting the thread.
            KAssert.IsNotNull(action);
            this.action = action;
            this.stopAction = stopAction;
            Id = id;
            Result = resultContainer;
            UserName = userName;
            Status = TaskStatus.Created;
        }

        /// <summary>
        /// Вызывается при окончании задачи
        /// </summary>
        public event Action<Task> Finished;

        public long Id { get; private set; }

        public string UserName { get; private set; }

        public TaskStatus Status { get; private set; }

        public TaskAsyncResult Result { get; private set; }

        public Exception Error { get; private set; }

        private void InvokeFinished()
        {
            // Copying the delegate first means an unsubscribe between the check and the call
            // cannot cause a null reference.
            var handler = Finished;

            if (handler != null)
            {
                handler.Invoke(this);
            }
        }

        public void Start()
        {
            KAssert.IsTrue(Status == TaskStatus.Created);
            thread = new Thread(backgroundWork) { IsBackground = true };
            // Status changes before the thread starts, so Started can never overwrite the worker's
            // final status.
            Status = TaskStatus.Started;
            thread.Start();
        }

        public void Abort(string abortedByUsername)
        {
            KAssert.IsTrue(Status == TaskStatus.Started);
            var worker = this.thread;
            if (this.stopAction != null)
            {
                this.stopAction();
                if (worker != null)
                    worker.Join(SLEEP_AFTER_STOP_ACTION);
            }

            if (worker != null)
            {
                worker.Abort();
            }

            Status = TaskStatus.Aborted;
            Result.AbortedByUsername = abortedByUsername;
        }

        private void backgroundWork()
        {
            try
            {
                action(Result);
                Status = TaskStatus.Finished;
            }
            catch (ThreadAbortException)
            {
                // Reached when Abort kills the thread, and matches the status Abort sets itself.
                Status = TaskStatus.Aborted;
            }
            catch (Exception ex)
            {
                Error = ex;
                Status = TaskStatus.Failed;
            }
            finally
            {
                this.thread = null;
                // Runs on the worker thread for every outcome.
                InvokeFinished();
            }
        }

        public DtoTask ToDto()
        {
            // Error text is empty rather than null when the task did not fail.
            return new DtoTask(Id, UserName, Status, Result, Error != null ? Error.ToString() : string.Empty);
        }
    }
}

/*
 * Starts tasks under rising ids and keeps each in the started list until it raises Finished, then
 * moves it to the finished list. A task is then looked up by id in either list. Both lists are
 * touched only under the started list's lock, which is always taken before the finished list's
 * lock.
 */
namespace Server.Services.TaskSystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Contracts.DTO;
    using Contracts.Exceptions;
    using Contracts.Services;
    using Contracts.Utils;

    public class TaskService : ITaskService
    {
        /// <summary>
        /// Static, so ids keep rising across service instances, and the first task gets 0.
        /// </summary>
        private static long currentTaskId;
        
        private readonly IList<Task> started = new List<Task>();

        private readonly IList<Task> finished = new List<Task>();

        public IContextService ContextService { private get; set; }

        public IList<DtoTask> GetStartedTasks()
        {
            lock (started)
            {
                // Builds the snapshots under the lock, so callers never hold the live list.
                return started.Select(t => t.ToDto()).ToList();
            }
        }

        public long Start(Action<TaskAsyncResult> action, Action stopAction, IDictionary<string, double> percents)
        {
            lock (started)
            {
                var result = new TaskAsyncResult();
                result.Progress = new Progress(result, percents);

                var task = new Task(currentTaskId++, ContextService.CurrentUser.Name, action, stopAction, result);
                started.Add(task);

                // Subscribing before Start means even a task that ends at once is moved, once this
                // lock is released.
                task.Finished += task_Finished;

                task.Start();

                return task.Id;
            }
        }

        private void task_Finished(Task task)
        {
            lock (started)
            {
                // Same lock order as Stop and GetTask.
                lock (finished)
                {
                    started.Remove(task);
                    finished.Add(task);
                }
            }
        }

        public void Stop(long taskId)
        {
            lock (started)
            {
                lock (finished)
                {
                    var task = started.FirstOrDefault(t => t.Id == taskId);
                    if (task != null)
                    {
                        lock (task)
                        {
                            // The task stays in the started list until its worker raises Finished.
                            task.Abort(ContextService.CurrentUser.Name);
                            return;
                        }
                    }

                    task = finished.FirstOrDefault(t => t.Id == taskId);
                    if (task != null)
                    {
                        // The exception carries the finished task's snapshot.
                        throw new TaskAlreadyFinishedException(task.ToDto());
                    }

                    throw new TaskUnknownException(taskId);
                }
            }
        }

        public DtoTask GetTask(long taskId)
        {
            lock (started)
            {
                lock (finished)
                {
                    // The move happens under both locks, so an id is in only one list at a time.
                    var task = started.FirstOrDefault(t => t.Id == taskId)
                        ?? finished.FirstOrDefault(t => t.Id == taskId);
                    if (task == null)
                    {
                        throw new TaskUnknownException(taskId);
                    }

                    return task.ToDto();
                }
            }
        }
    }
}

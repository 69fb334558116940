/*
 * Models long-running server tasks for clients. ITaskService starts work as a delegate that
 * receives a TaskAsyncResult and returns a numeric id, and GetTask later returns a DtoTask
 * snapshot with the status, the result container and the error text. The work reports progress
 * through the Progress in that container, whose percent moves by named steps fixed in advance. The
 * two exceptions at the end describe a task id that is not found and a task that is already
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Contracts.DTO;

namespace Contracts.DTO
{
    /// <summary>Состояние длительной задачи сервера.</summary>
    public enum TaskStatus
    {
        /// <summary>
        /// The listed order gives the values 0 to 4, so Created is the value of an uninitialized
        /// field.
        /// </summary>
        Created,
        Started,
        Finished,
        Aborted,
        Failed
    }

    /// <summary>Контейнер результата задачи: ход выполнения, результат, кто прервал.</summary>
    [Serializable]
    public class TaskAsyncResult
    {
        public Progress Progress { get; set; }

        public object Result { get; set; }

        public string AbortedByUsername { get; set; }
    }

    /// <summary>
    /// Ход выполнения задачи в процентах. Шаги задаются заранее: имя шага - процент, с которого он начинается;
    /// шаг, чьё имя начинается с '%', - приращение процента на каждый обработанный элемент.
    /// </summary>
    [Serializable]
    public class Progress
    {
        private readonly TaskAsyncResult result;
        private readonly IDictionary<string, double> steps;

        public Progress(TaskAsyncResult result, IDictionary<string, double> steps)
        {
            this.result = result;
            // A null steps map becomes an empty one, so SetStep then only records the step name.
            this.steps = steps ?? new Dictionary<string, double>();
        }

        public string Step { get; private set; }

        public double Percent { get; set; }

        /// <summary>
        /// A name found in the map either sets Percent to that step's start or, for a '%' name,
        /// adds its increment capped at 100 and leaves Step unchanged. An unknown name changes only
        /// Step. Example with {"Load": 0, "Save": 50, "%row": 0.5}: SetStep("Save") gives 50 and
        /// Step "Save", and 120 calls of SetStep("%row") would reach 110 but stop at 100, with Step
        /// still "Save".
        /// </summary>
        public void SetStep(string step)
        {
            double value;
            if (steps.TryGetValue(step, out value))
            {
                if (step.StartsWith("%"))
                {
                    Percent = Math.Min(100, Percent + value);
                    return;
                }
                Percent = value;
            }
            Step = step;
        }
    }

    [Serializable]
    public class DtoTask
    {
        public DtoTask(long id, string userName, TaskStatus status, TaskAsyncResult result, string error)
        {
            Id = id;
            UserName = userName;
            Status = status;
            Result = result;
            Error = error;
        }

        public long Id { get; private set; }

        public string UserName { get; private set; }

        public TaskStatus Status { get; private set; }

        public TaskAsyncResult Result { get; private set; }

        public string Error { get; private set; }
    }
}

namespace Contracts.Services
{
    /// <summary>Длительные задачи: сервисы запускают их, клиент следит за ходом и забирает результат.</summary>
    public interface ITaskService
    {
        IList<DtoTask> GetStartedTasks();

        /// <summary>
        /// percents has the same shape as the steps map that a Progress takes. The returned id is
        /// the one that Stop and GetTask accept.
        /// </summary>
        long Start(Action<TaskAsyncResult> action, Action stopAction, IDictionary<string, double> percents);

        void Stop(long taskId);

        DtoTask GetTask(long taskId);
    }
}

namespace Contracts.Exceptions
{
    [Serializable]
    public class TaskAlreadyFinishedException : IxmenexException
    {
        public TaskAlreadyFinishedException(DtoTask task) : base("Задача " + task.Id + " уже завершена") { }
        /// <summary>
        /// The protected serialization constructors in these exceptions let .NET rebuild an
        /// exception after it has been serialized.
        /// </summary>
        protected TaskAlreadyFinishedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class TaskUnknownException : IxmenexException
    {
        public TaskUnknownException(long taskId) : base("Задача " + taskId + " не найдена") { }
        protected TaskUnknownException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

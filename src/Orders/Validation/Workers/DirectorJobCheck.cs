/*
 * Validates personnel orders against a single director job: each rule instance is built for one
 * order type and reports whether that type may add, remove or move a worker to or from the job
 * with id 1. Validate picks one of two paths. In fast mode, or when the order carries no suggested
 * stavka with a job, it inspects the worker's currently open stavkas; otherwise CheckJob judges
 * the proposed stavka's job. Either path may load the current OU to see whether a director is
 * already set, and each adds at most one message to the returned list. Equality and hashing
 * combine the base rule's equality with the order type.
 */
using System;
using System.Linq;
using Contracts.BusinessLogic.Validators;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.DTO.WorkerCard;
using Contracts.Validation;
using DB;
using DB.Dao.DaoServices;
using DB.Objects;

namespace Server.Services.Orders.Validation.Workers
{
    /// <summary>
    /// Проверки совместимости ставки для директора ОУ.
    /// </summary>
    public class DirectorJobCheck : BaseValidationRule, IEquatable<DirectorJobCheck>
    {
        private const string CantHireDirector = "Нельзя принять директора этим приказом";
        private const string CantHireNotDirector = "Нельзя принять не директора этим приказом";
        private const string CantFireDirector = "Нельзя уволить директора этим приказом";
        private const string CantFireNotDirector = "Нельзя уволить не директора этим приказом";
        private const string CantSwitchFromDirector = "Нельзя перевести с должности директора этим приказом";
        private const string CantSwitchToDirector = "Нельзя перевести на должность директора этим приказом";
        private const string DirectorAlreadyExists = "Директор ОУ уже назначен";
        /// <summary>
        /// Order type fixed at construction; it selects the branch in every switch statement here
        /// and takes part in equality and the hash code.
        /// </summary>
        private readonly OrderType orderType;
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="orderType">Тип приказа</param>
        public DirectorJobCheck(OrderType orderType)
        {
            this.orderType = orderType;
        }

        /// <summary>
        /// Проверяет совместимоcть ставки.
        /// </summary>
        /// <param name="context">Контекст проверки</param>
        public override ErrorList Validate(ValidationContext context)
        {
            // A new list is created on each call; an empty list means the order passed.
            var errorList = new ErrorList();

            var suggestedOrder = context.DtoBaseOrder as DtoJobSuggestedOrder;
            // The fallback path runs in fast mode, when the order is not a DtoJobSuggestedOrder,
            // when it has no stavka, or when that stavka has no job. CheckJob is reached only when
            // none of these holds, so it can use Stavka.Job without null checks.
            if (context.ValidationMode == ValidationMode.Fast || suggestedOrder == null ||
                suggestedOrder.Stavka == null || suggestedOrder.Stavka.Job == null)
            {
                // The direct cast throws InvalidCastException if the order is not a
                // DtoWorkerOrder, and only the first worker in the list is checked, so Workers
                // must hold at least one entry.
                var workerOrder = (DtoWorkerOrder) context.DtoBaseOrder;
                var allStavkas = context.DaoContainer.StavkaDao.GetAllOpenStavks(workerOrder.Workers[0].Id,
                    context.DaoContainer.ContextService.Now);
                var error = string.Empty;

                switch (orderType)
                {
                    case OrderType.FunctionSwitch:
                        // All returns true for an empty sequence, so a worker with no open stavkas
                        // fails here just like one whose stavkas are all director jobs; for
                        // example, stavkas with job ids 1 and 1 fail, while ids 1 and 5 pass.
                        if (allStavkas.All(t => IsDirectorJob(t.Job.Id)))
                            error = CantFireDirector;
                        break;
                    case OrderType.FunctionUnSwitch:
                        // The inverse of the check above: it fails when no open stavka is a
                        // director job, and also when the worker has no open stavkas at all.
                        if (allStavkas.All(t => !IsDirectorJob(t.Job.Id)))
                            error = CantFireNotDirector;
                        break;
                    case OrderType.FunctionAdded:
                        // For this order type only the OU's current director matters, not the
                        // worker's own stavkas.
                        if (DirectorExists(context))
                            error = DirectorAlreadyExists;
                        break;
                    case OrderType.JobSwitch:
                        if (allStavkas.All(t => IsDirectorJob(t.Job.Id)))
                            error = CantSwitchFromDirector;
                        break;
                    // Adding a stavka is not restricted on this path.
                    case OrderType.JobStavkaAdded:
                        break;
                    default:
                        // Order types without a case produce a descriptive error naming the type
                        // instead of passing.
                        error = string.Format("Приказ типа '{0}' еще не проверяется правилом DirectorJobCheck", orderType);
                        break;
                }
                // An empty string means no rule was broken, so nothing is added.
                if (!string.IsNullOrEmpty(error))
                    errorList.AddError(error);
            }
            else
            {
                CheckJob(errorList, context);
            }
            return errorList;
        }

        private static bool DirectorExists(ValidationContext context)
        {
            // Loads the OU named by the context's current OU id; a non-null Director on its
            // passport counts as an existing director.
            var ou = context.DaoContainer.OuDao.Get(context.DaoContainer.ContextService.OuId);
            return ou.Passport.Director != null;
        }

        private static bool IsDirectorJob(long jobId)
        {
            // Only job id 1 counts as the director job; every decision in this class rests on this
            // single comparison.
            return jobId == 1;
        }

        /// <summary>
        /// Проверяет совместимость ставки
        /// </summary>
        /// <param name="errorList">Список ошибок, в который добавляются найденные ошибки</param>
        /// <param name="context">Контекст</param>
        private void CheckJob(ErrorList errorList, ValidationContext context)
        {
            // Validate calls this only after confirming the order type and a non-null Stavka.Job.
            var jobSuggestedOrder = (DtoJobSuggestedOrder) context.DtoBaseOrder;

            var isDirectorJob = IsDirectorJob(jobSuggestedOrder.Stavka.Job.Id);
            var err = string.Empty;

            if (isDirectorJob)
            {
                switch (orderType)
                {
                    // These two order types are the only ones allowed to add or remove a director
                    // job; adding one needs the school to have no director yet.
                    case OrderType.FunctionAdded:
                        if (DirectorExists(context))
                            err = DirectorAlreadyExists;
                        break;
                    // Removing the function from a director job needs no further check.
                    case OrderType.FunctionUnSwitch:
                        break;
                    case OrderType.JobStavkaAdded:
                        err = CantHireDirector;
                        break;
                    case OrderType.FunctionSwitch:
                        err = CantFireDirector;
                        break;
                    case OrderType.JobSwitch:
                        err = CantSwitchToDirector;
                        break;
                    default:
                        err = string.Format("Приказ типа '{0}' еще не проверяется правилом DirectorJobCheck", orderType);
                        break;
                }
            }
            else
            {
                // For a non-director job, the two function orders allowed above are refused, and
                // JobSwitch is refused only when it leaves a director job.
                switch (orderType)
                {
                    case OrderType.FunctionAdded:
                        err = CantHireNotDirector;
                        break;
                    case OrderType.FunctionUnSwitch:
                        err = CantFireNotDirector;
                        break;
                    case OrderType.JobSwitch:
                        // A JobSwitch order must arrive as a DtoJobSwitchOrder with a non-null
                        // OldStavka and job. The new job is not a director job here, so only the
                        // old one decides; for example, moving from job id 1 to job id 7 is
                        // refused.
                        var switchOrder = (DtoJobSwitchOrder) context.DtoBaseOrder;
                        var oldJobIsDirector = IsDirectorJob(switchOrder.OldStavka.Job.Id);
                        if (oldJobIsDirector)
                        {
                            err = CantSwitchFromDirector;
                        }
                        break;
                    case OrderType.JobStavkaAdded:
                    case OrderType.FunctionSwitch:
                        break;
                    default:
                        err = string.Format("Приказ типа '{0}' еще не проверяется правилом DirectorJobCheck", orderType);
                        break;
                }
            }

            var isEmptyError = string.IsNullOrEmpty(err);
            if (!isEmptyError)
                errorList.AddError(err);
        }

        /// <summary>
        /// Проверяет объекты на равенство
        /// </summary>
        /// <param name="obj">Объект для проверки</param>
        /// <returns>true, если равны</returns>
        public bool Equals(DirectorJobCheck obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Two rules are equal when the base comparison agrees and both were built for the same
            // order type.
            return base.Equals(obj) && Equals(obj.orderType, orderType);
        }

        /// <summary>
        /// Проверяет объекты на равенство
        /// </summary>
        /// <param name="obj">Объект для проверки</param>
        /// <returns>true, если равны</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The as-cast yields null for any other type, and the typed overload turns null into
            // false.
            return Equals(obj as DirectorJobCheck);
        }

        /// <summary>
        /// Хэшкод объекта.
        /// </summary>
        /// <returns>числовое представление объекта</returns>
        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this is (base hash * 397) ^ order-type
            // hash; for example, hashes 1 and 2 give 397 ^ 2 = 399.
            return base.GetHashCode() * 397 ^ orderType.GetHashCode();
        }

        /// <summary>
        /// Проверяет два объекта на равенство.
        /// </summary>
        /// <param name="left">Левый объект</param>
        /// <param name="right">Правый объект</param>
        /// <returns>true, если объекты равны</returns>
        public static bool operator ==(DirectorJobCheck left, DirectorJobCheck right)
        {
            // This resolves to the static object.Equals, which returns true for two nulls and
            // false when only one is null. Otherwise it calls the Equals(object) override.
            return Equals(left, right);
        }

        /// <summary>
        /// Проверяет два объекта на неравенство.
        /// </summary>
        /// <param name="left">Левый объект</param>
        /// <param name="right">Правый объект</param>
        /// <returns>true, если объекты не равны</returns>
        public static bool operator !=(DirectorJobCheck left, DirectorJobCheck right)
        {
            // Exact negation of ==, so the two operators never disagree.
            return !Equals(left, right);
        }
    }
}

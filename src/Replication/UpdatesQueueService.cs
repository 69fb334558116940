/*
 * Queues incoming replication packages from other servers and applies them one at a time on a
 * single worker loop. Enqueue adds an item, persists the whole queue under a write lock, then
 * signals an AutoResetEvent. Run never returns, so it needs its own thread; it first reloads
 * stored items, then dequeues them, hands each package to the replication service and, on success,
 * stores a generated reply update for the sender. Each dequeued item ends with SaveCompleted,
 * carrying either its validation errors or an exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common.Logging;
using Contracts;
using Contracts.DTO;
using Contracts.Validation;
using DB.Dao;
using DB.Dao.Interfaces;
using DB.Objects;

namespace Server.Services.Replication
{
    public class UpdatesQueueService : IUpdatesQueueService
    {
        /// <summary>
        /// Set by injection; Run and Enqueue use ReplicationService, QueuePersister and
        /// ApplicationServerDao without null checks, so all three must be set first.
        /// </summary>
        public IServerReplicationService ReplicationService { private get; set; }
        private readonly Queue<UpdateQueueItem> queue = new Queue<UpdateQueueItem>();
        private readonly ILog log = LogManager.GetLogger(typeof(UpdatesQueueService));
        private readonly AutoResetEvent waitHandle = new AutoResetEvent(false);
        private readonly ReaderWriterLockSlim queueLockSlim = new ReaderWriterLockSlim();

        public IQueuePersister QueuePersister { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }
        public void Run()
        {
            log.Info(m=>m("Очередь обновлений запущена"));
            // The reload happens under the write lock, so an Enqueue arriving meanwhile cannot
            // interleave with it.
            using (RWLock.Write(this.queueLockSlim))
            {
                QueuePersister.Load(this.queue);
            }

            while (true)
            {
                if (queue.Count > 0)
                {
                    log.Debug(m => m("Данные есть, принимаю"));
                    UpdateQueueItem currentItem;
                    using (RWLock.Write(this.queueLockSlim))
                    {
                        currentItem = queue.Dequeue();
                    }
                    try
                    {
                        currentItem.RecievingTime = DateTime.Now;
                        // The item is saved with its receiving time before processing, so the
                        // stored record shows work on it had started.
                        QueuePersister.Save(currentItem);
                        using (ApplicationServerDao.InitializeDbContext())
                        {
                            var data = QueuePersister.LoadData(currentItem);
                            ErrorList validationErrors = ReplicationService.SercuredReceiveUpdate(currentItem.Sender, data);
                            currentItem.RecievedTime = DateTime.Now;
                            if (validationErrors.HasErrors)
                            {
                                currentItem.Errors = validationErrors.ToString();
                            }
                            else
                            {
                                // A reply is generated only when validation passed, for the server
                                // looked up by the sender's code, and is stored under its Guid.
                                var updateToSend = ReplicationService.GenerateUpdateExt(ApplicationServerDao.GetByIxmenexCode(currentItem.Sender));
                                this.QueuePersister.SaveGeneratedContent(updateToSend.Guid, updateToSend.Data);
                            }
                            this.QueuePersister.SaveCompleted(currentItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure of one item is stored on it like a validation error, so the
                        // loop goes on with the next item.
                        log.Error(ex);
                        currentItem.RecievedTime = DateTime.Now;
                        currentItem.Errors = ex.Message;
                        this.QueuePersister.SaveCompleted(currentItem);
                    }
                    // Signalling itself makes the WaitOne below return at once, so the loop drains
                    // the remaining items without waiting for another Enqueue.
                    waitHandle.Set();
                }
                else
                {
                    // With nothing queued, the loop pauses briefly and then blocks on the event
                    // until Enqueue signals.
                    Thread.Sleep(100);
                }
                log.Debug(m => m("Жду данные"));
                waitHandle.WaitOne();
                log.Debug(m => m("Сигнал!"));
            }
        }

        public void Enqueue(string sender, byte[] data)
        {
            log.Debug(m => m("Данные в очереди"));
            var queueItem = new UpdateQueueItem { Sender = sender, EnqueueTime = DateTime.Now, Data=data };
            using (RWLock.Write(this.queueLockSlim))
            {
                queue.Enqueue(queueItem);
                // The full queue is persisted inside the lock, so the stored snapshot matches the
                // in-memory queue at this point.
                QueuePersister.Save(queue);
            }
            waitHandle.Set();
        }

        /// <summary>
        /// Turns a ReaderWriterLockSlim acquisition into an IDisposable, so a using block releases
        /// the lock even when its body throws.
        /// </summary>
        private class RWLock : IDisposable
        {
            private readonly Action exitAction;
            private RWLock(Action exitAction)
            {
                this.exitAction = exitAction;
            }

            internal static IDisposable Read(ReaderWriterLockSlim lockSlim)
            {
                lockSlim.EnterReadLock();
                return new RWLock(lockSlim.ExitReadLock);
            }

            internal static IDisposable Write(ReaderWriterLockSlim lockSlim)
            {
                lockSlim.EnterWriteLock();
                return new RWLock(lockSlim.ExitWriteLock);
            }

            public void Dispose()
            {
                exitAction();
            }
        }
    }
}

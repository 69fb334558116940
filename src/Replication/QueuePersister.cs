/*
 * Keeps replication update queue items in the database and their byte payloads as files in two
 * folders, one for received updates and one for generated content. Load fills a caller's queue
 * from the DAO, and Save writes any payload not yet on disk under a new GUID file name before
 * merging each item into the database. Payloads are read back on demand, and LoadData caches them
 * on the item. The folder paths are taken as they stand when AfterPropertiesSet runs, which
 * creates any folder that is missing. A second class implements the same interface but stores
 * nothing.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Common.Logging;
using Contracts.DTO;
using Contracts.Exceptions;
using DB.Dao;
using DB.Dao.Interfaces;
using Spring.Objects.Factory;

#endregion

namespace Server.Services.Replication
{
    public class QueuePersister : IQueuePersister, IInitializingObject
    {
        /// <summary>
        /// These relative paths resolve against the process working directory, so the folders move
        /// with it.
        /// </summary>
        private string recievedPath = @".\UpdatesQueue\Recieved";
        private string genPath = @".\UpdatesQueue\Generated";
        private readonly ILog log = LogManager.GetLogger(typeof (QueuePersister));

        public string RecievedPath
        {
            set { recievedPath = value; }
        }

        public string GenPath
        {
            set { genPath = value; }
        }

        /// <summary>
        /// The DAO must be injected before any persistence call, and each call opens its own
        /// database context through it.
        /// </summary>
        public IUpdateQueueItemDao UpdateQueueItemDao { private get; set; }

        /// <summary>
        /// Any exception is logged and swallowed, so the caller keeps whatever was enqueued before
        /// the failure.
        /// </summary>
        public void Load(Queue<UpdateQueueItem> queue)
        {
            try
            {
                IList<UpdateQueueItem> items;
                using (UpdateQueueItemDao.InitializeDbContext())
                {
                    items = UpdateQueueItemDao.GetQueued();
                    foreach (UpdateQueueItem item in items)
                    {
                        queue.Enqueue(item);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Queue load failed", ex);
            }
        }

        public void SaveCompleted(UpdateQueueItem item)
        {
            persistItem(item);
        }

        /// <summary>
        /// Items whose Id is not -1 are expected to exist already and are polled for first; an Id
        /// of -1 goes straight to Merge.
        /// </summary>
        private void persistItem(UpdateQueueItem item)
        {
            using (UpdateQueueItemDao.InitializeDbContext(false))
            {
                if (item.Id != -1)
                {
                    // что то странное - бывают случаи, когда в базу еще запись не попала почему то
                    var delay = 10;
                    // Tracing delay from 10: the check passes for 10 down to 0, so up to eleven 50
                    // ms sleeps happen before the exception.
                    while (UpdateQueueItemDao.Get(item.Id) == null)
                    {
                        if (delay-- < 0)
                        {
                            throw new IxmenexException(string.Format("UpdateQueueItem {0} must be in DB, but not after {1}ms", item.Id, 50*10));
                        }
                        log.Warn(item.Id + " not found, possible transaction delay");
                        Thread.Sleep(50);
                    }
                }
                
                // Merge returns the stored entity, and its Id is copied back so later saves of
                // this item take the polling branch.
                item.Id = UpdateQueueItemDao.Merge(item).Id;
            }
        }

        /// <summary>
        /// Iterating the queue does not dequeue it; only items without a FileName get their Data
        /// written to the received folder, and every item is then merged.
        /// </summary>
        public void Save(Queue<UpdateQueueItem> queue)
        {
            foreach (UpdateQueueItem item in queue)
            {
                if (string.IsNullOrEmpty(item.FileName))
                {
                    item.FileName = fileName(Guid.NewGuid());
                    if (item.Data == null)
                    {
                        throw new IxmenexException("data lost!");
                    }
                    using(var fileDest = File.Open(Path.Combine(recievedPath, item.FileName), FileMode.Create))
                    {
                        fileDest.Write(item.Data, 0, item.Data.Length);
                    }
                }
                persistItem(item);
            }
        }
        

        /// <summary>
        /// The "D" format gives the 36-character hyphenated GUID, so the name is that text followed
        /// by .upd.
        /// </summary>
        private static string fileName(Guid guid)
        {
            return guid.ToString("D") + ".upd";
        }

        /// <summary>
        /// Data already in memory wins; otherwise the received file is read and stored on the item,
        /// so later calls skip the disk.
        /// </summary>
        public byte[] LoadData(UpdateQueueItem item)
        {
            var data = item.Data;
            if (data != null)
            {
                return data;
            }
            if (string.IsNullOrEmpty(item.FileName))
            {
                throw new ArgumentNullException("item.FileName");
            }

            var fileInfo = new FileInfo(Path.Combine(recievedPath, item.FileName));

            data = getFile(fileInfo);
            item.Data = data;
            return data;
        }

        public byte[] GetGeneratedContent(string guid)
        {
            var fileInfo = new FileInfo(generatedFileName(guid));
            return getFile(fileInfo);
        }

        /// <summary>
        /// The buffer is sized from the file length and filled by one Read call on the opened
        /// stream.
        /// </summary>
        private static byte[] getFile(FileInfo file)
        {
            if (!file.Exists)
            {
                throw new FileNotFoundException(file.Name);
            }
            var data = new byte[file.Length];
            using (var stream = file.OpenRead())
            {
                stream.Read(data, 0, data.Length);
            }
            return data;
        }

        /// <summary>
        /// FileInfo.Create replaces an existing file with the same GUID name.
        /// </summary>
        public void SaveGeneratedContent(string guid, byte[] data)
        {
            var info = new FileInfo(generatedFileName(guid));
            using (var stream = info.Create())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Unlike LoadData, this reads the file on every call and leaves item.Data unchanged.
        /// </summary>
        public byte[] GetRecievedContent(UpdateQueueItem qi)
        {
            var info = new FileInfo(Path.Combine(recievedPath, qi.FileName));
            return getFile(info);
        }

        public void Save(UpdateQueueItem item)
        {
            persistItem(item);
        }

        /// <summary>
        /// The Guid constructor throws a FormatException when the string is not a valid GUID.
        /// </summary>
        private string generatedFileName(string guid)
        {
            return Path.Combine(genPath, fileName(new Guid(guid)));
        }


        /// <summary>
        /// Spring calls this after injecting properties, so paths set through the setters are the
        /// ones created.
        /// </summary>
        public void AfterPropertiesSet()
        {
            if (!Directory.Exists(recievedPath))
            {
                Directory.CreateDirectory(recievedPath);
            }

            if (!Directory.Exists(genPath))
            {
                Directory.CreateDirectory(genPath);
            }
        }
    }

    /// <summary>
    /// Keeps nothing between runs: Load, Save and SaveCompleted do nothing, and LoadData hands back
    /// only what item.Data already holds.
    /// </summary>
    public class NonPerisistQueuePersister : IQueuePersister
    {
        public void Load(Queue<UpdateQueueItem> queue)
        {
            
        }

        public void SaveCompleted(UpdateQueueItem item)
        {
            
        }

        public void Save(Queue<UpdateQueueItem> queue)
        {

        }

        public byte[] LoadData(UpdateQueueItem item)
        {
            return item.Data;
        }

        public byte[] GetGeneratedContent(string guid)
        {
            throw new NotImplementedException();
        }

        public void SaveGeneratedContent(string guid, byte[] data)
        {
            
        }

        public byte[] GetRecievedContent(UpdateQueueItem qi)
        {
            throw new NotImplementedException();
        }

        public void Save(UpdateQueueItem item)
        {
            throw new NotImplementedException();
        }
    }
}

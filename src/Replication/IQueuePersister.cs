/*
 * Persistence contract for a queue of UpdateQueueItem. It loads or saves the whole queue, saves
 * single or completed items, and reads or writes byte content keyed by item or by guid string. It
 * also declares an internal Up/Down Direction enum.
 */
using System.Collections.Generic;
using Contracts.DTO;

namespace Server.Services.Replication
{
    /// <summary>
    /// Сохраняет очередь на диск
    /// </summary>
    public interface IQueuePersister
    {
        void Load(Queue<UpdateQueueItem> queue);
        void SaveCompleted(UpdateQueueItem item);
        void Save(Queue<UpdateQueueItem> queue);
        byte[] LoadData(UpdateQueueItem item);
        byte[] GetGeneratedContent(string guid);
        void SaveGeneratedContent(string guid, byte[] data);
        byte[] GetRecievedContent(UpdateQueueItem qi);
        void Save(UpdateQueueItem item);
    }

    internal enum Direction
    {
        Up,
        Down
    }

    
}

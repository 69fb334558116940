/*
 * Extends the application-server and update-queue DAOs, which are partial types, with replication
 * queries, and declares DAOs for security keys and reason-to-place types. Update packets are
 * tracked per pair of servers: ReceivedUpdate rows by receiver and sender, GeneratedUpdate rows by
 * generator and target. The "last" lookups supply the point from which the next exchange
 * continues. RefreshObjects acts only on a session bound to the current context, and
 * GetDbOwnerSecurityKey may return an unsaved key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using DB.Dao.Interfaces;
using DB.Objects;
using NHibernate.Context;
using NHibernate.Linq;

namespace DB.Dao.Interfaces
{
    public partial interface IApplicationServerDao
    {
        /// <summary>Обновления, принятые сервером receivedById от сервера fromId.</summary>
        IList<ReceivedUpdate> GetReceivedUpdates(long receivedById, long fromId);
        /// <summary>Обновления, созданные сервером generatedById для сервера forId.</summary>
        IList<GeneratedUpdate> GetGeneratedUpdates(long forId, long generatedById);
        ReceivedUpdate GetReceivedUpdateByGuid(string guid);
        GeneratedUpdate GetGeneratedUpdate(long id);
        GeneratedUpdate GetGeneratedUpdateByGUID(string guid, long generatedById);
        /// <summary>Последнее (по поколению) обновление, принятое receivedById от fromId; null, если нет.</summary>
        ReceivedUpdate GetLastReceivedUpdate(long receivedById, long fromId);
        /// <summary>Последнее подтверждённое обновление, созданное generatedById для forId; null, если нет.</summary>
        GeneratedUpdate GetLastConfirmedUpdate(long generatedById, long forId);
        /// <summary>Забывает объекты сессии, прочитанные до изменения базы обменом.</summary>
        void RefreshObjects(DateTime from, long generatedById, long generatedForId);
    }

    public partial interface IUpdateQueueItemDao
    {
        IList<UpdateQueueItem> GetLastQueued(int count);
        IList<UpdateQueueItem> GetBySender(string sender, int first, int max);
    }

    public interface ISecurityKeyDao : IBaseDao<SecurityKey>
    {
        /// <summary>Ключ сервера; null, если его ключа ещё нет.</summary>
        SecurityKey GetForAppServer(long appServerId);
        /// <summary>Ключ владельца базы; новый (без ключей), если его ещё нет.</summary>
        SecurityKey GetDbOwnerSecurityKey();
    }

    public interface IReasonToPlaceTypeDao : IBaseDao<ReasonToPlaceType>
    {
    }
}

namespace DB.Dao
{
    public partial class ApplicationServerDao
    {
        public IList<ReceivedUpdate> GetReceivedUpdates(long receivedById, long fromId)
        {
            return Do(s => s.Query<ReceivedUpdate>().Where(u => u.ReceivedBy.Id == receivedById && u.ReceivedFrom.Id == fromId).ToList());
        }

        /// <summary>
        /// Note the argument order: the target comes first and the generator second, which is the
        /// reverse of GetLastConfirmedUpdate.
        /// </summary>
        public IList<GeneratedUpdate> GetGeneratedUpdates(long forId, long generatedById)
        {
            return Do(s => s.Query<GeneratedUpdate>().Where(u => u.GeneratedFor.Id == forId && u.GeneratedBy.Id == generatedById).ToList());
        }

        public ReceivedUpdate GetReceivedUpdateByGuid(string guid)
        {
            // Searches across all receivers and senders and returns the first match or null;
            // nothing here enforces that the GUID is unique.
            return Do(s => s.Query<ReceivedUpdate>().FirstOrDefault(u => u.GUID == guid));
        }

        public GeneratedUpdate GetGeneratedUpdate(long id)
        {
            // A primary-key lookup; NHibernate's Get returns null when no row exists.
            return Do(s => s.Get<GeneratedUpdate>(id));
        }

        public GeneratedUpdate GetGeneratedUpdateByGUID(string guid, long generatedById)
        {
            // The GUID is matched only among packets of the given generator, so the same GUID from
            // another server does not match.
            return Do(s => s.Query<GeneratedUpdate>().FirstOrDefault(u => u.GUID == guid && u.GeneratedBy.Id == generatedById));
        }

        public ReceivedUpdate GetLastReceivedUpdate(long receivedById, long fromId)
        {
            // Ordered by Generation, with ties broken by the higher Id, so among packets of equal
            // generation the one with the largest Id is returned.
            return Do(s => s.Query<ReceivedUpdate>().Where(u => u.ReceivedBy.Id == receivedById && u.ReceivedFrom.Id == fromId)
                               .OrderByDescending(u => u.Generation).ThenByDescending(u => u.Id).FirstOrDefault());
        }

        public GeneratedUpdate GetLastConfirmedUpdate(long generatedById, long forId)
        {
            // "Last" here means the highest LastSequenceNumber among confirmed packets;
            // unconfirmed packets are ignored whatever their sequence number.
            return Do(s => s.Query<GeneratedUpdate>().Where(u => u.GeneratedBy.Id == generatedById && u.GeneratedFor.Id == forId && u.Confirmed)
                               .OrderByDescending(u => u.LastSequenceNumber).FirstOrDefault());
        }

        /// <summary>
        /// Flush comes before Clear so that pending changes are written rather than discarded.
        /// After Clear, every entity loaded earlier is detached, and later reads go back to the
        /// database. When no session is bound, nothing happens.
        /// </summary>
        public void RefreshObjects(DateTime from, long generatedById, long generatedForId)
        {
            // Пакет пишется мимо сессии (ADO), поэтому привязанная сессия забывает прочитанное.
            if (CurrentSessionContext.HasBind(SessionFactory))
            {
                SessionFactory.GetCurrentSession().Flush();
                SessionFactory.GetCurrentSession().Clear();
            }
        }
    }

    public partial class UpdateQueueItemDao
    {
        public IList<UpdateQueueItem> GetLastQueued(int count)
        {
            // Newest first by EnqueueTime, with at most count items.
            return Do(s => s.Query<UpdateQueueItem>().OrderByDescending(i => i.EnqueueTime).Take(count).ToList());
        }

        public IList<UpdateQueueItem> GetBySender(string sender, int first, int max)
        {
            // Paging over one sender's items, newest first: skips first items, then takes at most
            // max.
            return Do(s => s.Query<UpdateQueueItem>().Where(i => i.Sender == sender).OrderByDescending(i => i.EnqueueTime)
                               .Skip(first).Take(max).ToList());
        }
    }

    public class SecurityKeyDao : BaseDao<SecurityKey>, ISecurityKeyDao
    {
        public SecurityKey GetForAppServer(long appServerId)
        {
            // Returns the first key whose AppServer has the given id, or null.
            return Do(s => s.Query<SecurityKey>().FirstOrDefault(k => k.AppServer.Id == appServerId));
        }

        public SecurityKey GetDbOwnerSecurityKey()
        {
            // When the database owner has no key yet, returns a new unsaved SecurityKey bound to
            // the owning ApplicationServer, which the caller must save. Single throws unless
            // exactly one server has IsDbOwner set.
            return Do(s => s.Query<SecurityKey>().FirstOrDefault(k => k.AppServer.IsDbOwner)
                           ?? new SecurityKey { AppServer = s.Query<ApplicationServer>().Single(a => a.IsDbOwner) });
        }
    }

    public class ReasonToPlaceTypeDao : BaseDao<ReasonToPlaceType>, IReasonToPlaceTypeDao
    {
    }
}

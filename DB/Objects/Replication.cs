/*
 * Persists replication bookkeeping: updates this server generated for another application server,
 * updates it received, each server's RSA key blobs, and the allowed pairs of leaving reason and
 * place. Both update types project into a DtoMigrationRecord, whose Generated flag tells which
 * table a record came from. GeneratedUpdate can also copy its header into a Replica.
 */
using System;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Migration;
using Contracts.DTO.Replication;

namespace DB.Objects
{
    /// <summary>
    /// Созданное этим сервером обновление (таблица GENERATED_UPDATE); GeneratedFor - адресат
    /// (APPLICATION_SERVER_ID). Подтверждается, когда адресат присылает ответ на него.
    /// </summary>
    public class GeneratedUpdate
    {
        public virtual long Id { get; set; }
        public virtual string GUID { get; set; }
        public virtual int Generation { get; set; }
        public virtual DateTime? GenerationDate { get; set; }
        public virtual bool Confirmed { get; set; }
        public virtual long LastSequenceNumber { get; set; }
        public virtual string ReplyTo { get; set; }
        public virtual ApplicationServer GeneratedFor { get; set; }
        public virtual ApplicationServer GeneratedBy { get; set; }

        /// <summary>
        /// Copies the update header onto replica. GeneratedBy and GeneratedFor must be loaded,
        /// because their Id is read and a null link throws NullReferenceException.
        /// </summary>
        public virtual void SetGeneratedUpdateProperties(Replica replica)
        {
            replica.GeneratedByAppServerId = GeneratedBy.Id;
            replica.GeneratedForAppServerId = GeneratedFor.Id;
            replica.GUID = GUID;
            replica.ReplyTo = ReplyTo;
            replica.Generation = Generation;
            replica.GenerationDate = GenerationDate;
            replica.LastSequenceNumber = LastSequenceNumber;
        }

        /// <summary>
        /// Marks the record as generated and passes the stored Confirmed flag through.
        /// GenerationDate becomes CreationDate, and no ReceiveDate is set.
        /// </summary>
        public virtual DtoMigrationRecord ToDtoMigrationRecord()
        {
            return new DtoMigrationRecord
                       {
                           Id = Id, GUID = GUID, Generation = Generation, Generated = true, Confirmed = Confirmed,
                           ReplyTo = ReplyTo, CreationDate = GenerationDate
                       };
        }
    }

    /// <summary>
    /// Принятое обновление (таблица RECEIVED_UPDATE); ReceivedFrom - отправитель (APPLICATION_SERVER_ID).
    /// </summary>
    public class ReceivedUpdate
    {
        public virtual long Id { get; set; }
        public virtual string GUID { get; set; }
        public virtual int Generation { get; set; }
        public virtual DateTime? CreationDate { get; set; }
        public virtual DateTime? ReceiveDate { get; set; }
        public virtual long LastSequenceNumber { get; set; }
        public virtual ApplicationServer ReceivedBy { get; set; }
        public virtual ApplicationServer ReceivedFrom { get; set; }

        /// <summary>
        /// A received update is always reported as confirmed and not generated. ReceiveDate is
        /// turned into text with default formatting, so a null date gives an empty string.
        /// </summary>
        public virtual DtoMigrationRecord ToDtoMigrationRecord()
        {
            return new DtoMigrationRecord
                       {
                           Id = Id, GUID = GUID, Generation = Generation, Generated = false, Confirmed = true,
                           CreationDate = CreationDate, ReceiveDate = ReceiveDate.ToString()
                       };
        }
    }

    /// <summary>
    /// Ключи RSA сервера (таблица SECURITY_KEY), CSP-блобы в Base64; закрытый ключ есть только у владельца базы.
    /// </summary>
    public class SecurityKey
    {
        public virtual long Id { get; set; }
        public virtual ApplicationServer AppServer { get; set; }
        public virtual string PublicKey { get; set; }
        public virtual string PrivateKey { get; set; }

        /// <summary>
        /// Only checks that some text is present. The blob's content is not parsed, so any
        /// non-empty string yields true.
        /// </summary>
        public virtual bool HasValidPublicKey
        {
            get { return !string.IsNullOrEmpty(PublicKey); }
        }
    }

    /// <summary>Допустимое сочетание причины и места выбытия.</summary>
    public class ReasonToPlaceType
    {
        public virtual long Id { get; set; }
        public virtual LeavingReasonType LeavingReasonType { get; set; }
        public virtual LeavingPlaceType LeavingPlaceType { get; set; }
    }
}

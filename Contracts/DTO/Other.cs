/*
 * Transfer objects for orders, tests, worker cards and one report helper. An order carries a
 * signer and can point to the order that cancelled it. Worker posts hold amounts wrapped in Money,
 * and a document carries a dictionary of document-type captions. Several types take their values
 * only through a constructor and keep private setters.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO.Orders
{
    [Serializable]
    public class DtoOrderStudent : DtoStudent
    {
        /// <summary>
        /// Adds the class and LkNumber as plain text to the DtoStudent fields.
        /// </summary>
        public string SchoolClass { get; set; }
        public string LkNumber { get; set; }
    }

    [Serializable]
    public class DtoSigner
    {
        /// <summary>
        /// All three values are fixed at construction; the setters are private.
        /// </summary>
        public DtoSigner(long stavkaId, string position, Fio fio)
        {
            StavkaId = stavkaId;
            Position = position;
            Fio = fio;
        }

        public long StavkaId { get; private set; }
        public string Position { get; private set; }
        public Fio Fio { get; private set; }
    }

    [Serializable]
    public class DtoOrderInfo
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// An item rather than the bare enum, so the caption travels with the value; Key gives the
        /// OrderType.
        /// </summary>
        public OrderTypeEx OrderType { get; set; }
        public string Number { get; set; }
        public string StudyYear { get; set; }
        public long OuId { get; set; }
        public string OuShortName { get; set; }
        public string OuName { get; set; }
        public DtoSigner Signer { get; set; }
        /// <summary>
        /// Another DtoOrderInfo of the same type, which may itself carry a CanceledBy, so the
        /// references can form a chain.
        /// </summary>
        public DtoOrderInfo CanceledBy { get; set; }
    }
}

namespace Contracts.DTO.Test
{
    [Serializable]
    public class DtoEgeSubject
    {
        public long Id { get; set; }
        public StudyPlan.DtoSubject Subject { get; set; }
        public string Text { get; set; }
    }

    [Serializable]
    public class DtoTest
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public string Code { get; set; }
        public TestParticipantsTypeEx ParticipantsType { get; set; }
        /// <summary>
        /// May be open-ended, since Period.Contains ignores a null bound.
        /// </summary>
        public Period Period { get; set; }
        public string ShortText { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// A stored flag; nothing in this type enforces it.
        /// </summary>
        public bool Editable { get; set; }
        public IList<DtoEgeSubject> Subjects { get; set; }
    }
}

namespace Contracts.DTO.WorkerCard
{
    /// <summary>Денежная сумма в рублях.</summary>
    [Serializable]
    public struct Money
    {
        /// <summary>
        /// Calls this() so every field is zero-initialized before the auto-property is assigned,
        /// which a struct constructor needs.
        /// </summary>
        public Money(decimal value) : this()
        {
            Value = value;
        }

        /// <summary>
        /// A struct, so Money is never null; a default Money has Value 0.
        /// </summary>
        public decimal Value { get; private set; }
    }

    [Serializable]
    public class DtoJob
    {
        public long Id { get; set; }
        public string Position { get; set; }
        public string JobGroup { get; set; }
    }

    [Serializable]
    public class DtoStavka
    {
        public long Id { get; set; }
        public DateTime? ContractDate { get; set; }
        public string ContractNumber { get; set; }
        public string Department { get; set; }
        /// <summary>
        /// Like Money below, this is a struct; an unset amount reads as 0, not null.
        /// </summary>
        public Money ExtraMoney { get; set; }
        public DtoJob Job { get; set; }
        public string JobCharacter { get; set; }
        public JobTypeEx JobType { get; set; }
        public Money Money { get; set; }
        public string Qualification { get; set; }
        public string Rating { get; set; }
        public double StavkaPercent { get; set; }
        public bool TrialPeriod { get; set; }
        public DateTime? WorkingStartDate { get; set; }
        public DateTime? WorkingEndDate { get; set; }
    }

    [Serializable]
    public class DtoCouncilDecision
    {
        /// <summary>
        /// Both values are fixed at construction and either may be null.
        /// </summary>
        public DtoCouncilDecision(DateTime? date, string number)
        {
            Date = date;
            Number = number;
        }

        public DateTime? Date { get; private set; }
        public string Number { get; private set; }
    }

    [Serializable]
    public class DtoDocument
    {
        public string Number { get; set; }
        public string Seria { get; set; }
        /// <summary>
        /// Non-nullable here, unlike DtoOuDocument.DocumentType; an unset value is 0, which no
        /// DocumentType member uses.
        /// </summary>
        public DocumentType DocumentType { get; set; }
        public DateTime? GivenDate { get; set; }
        public string GivenBy { get; set; }
        public string OtherDocumentName { get; set; }
        /// <summary>
        /// Captions for every document type, sent along with the document and looked up by
        /// DocumentType.
        /// </summary>
        public EnumDict<DocumentType, DocumentTypeEx> DocTypes { get; set; }
    }
}

namespace Contracts.DTO.Reports2009.Rik83
{
    [Serializable]
    public class DtoRik83DataHelper
    {
        public long Id { get; set; }
        public long WorkerId { get; set; }
        public int Age { get; set; }
        public long StudyYearId { get; set; }
        public Fio Fio { get; set; }
        public string ProfileSubject { get; set; }
        public double Row36 { get; set; }
        public double Row37 { get; set; }
        public double Row39 { get; set; }
    }
}

/*
 * Defines persisted entities for addresses, Ou passport details, per-study-year property values of
 * a Muo and an Ou, a student's stay in an Ou, and movement totals, plus extension methods that map
 * the Muo passport, its properties and Ou documents to and from contract DTOs. The passport
 * mapping goes both ways: ToDto builds the main block with a nested copy of the address, and
 * UpdateFromDto writes the same fields back onto the entity, creating the Address first when it is
 * missing. The other mappers copy plain fields only and leave the entity's identity and links as
 * they are.
 */
using System;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Muo;

namespace DB.Objects
{
    /// <summary>
    /// Each address part is a separate string, and none of them is checked or required here, so any
    /// of them may be null.
    /// </summary>
    public class Address : StuderObject
    {
        public virtual string PostIndex { get; set; }
        public virtual string Region { get; set; }
        public virtual string District { get; set; }
        public virtual string Settlement { get; set; }
        public virtual string Street { get; set; }
        public virtual string House { get; set; }
        public virtual string Building { get; set; }
        public virtual string Flat { get; set; }
    }

    /// <summary>Сведения паспорта ОУ (часть ОУ).</summary>
    public class OuPassport
    {
        public virtual string Founders { get; set; }
        public virtual string EgeResponsible { get; set; }
        public virtual string Phone { get; set; }
        public virtual string Fax { get; set; }
        public virtual string Email { get; set; }
        public virtual string WebSite { get; set; }
        /// <summary>
        /// All three dates are nullable, so a passport may have any of them missing.
        /// </summary>
        public virtual DateTime? AttestationDate { get; set; }
        public virtual DateTime? UstavDate { get; set; }
        public virtual DateTime? OpenDate { get; set; }
        public virtual string Okpo { get; set; }
        public virtual string Okato { get; set; }
        public virtual string Okogu { get; set; }
    }

    /// <summary>Значение характеристики МУО за учебный год.</summary>
    public class MuoProperty : StuderObject
    {
        /// <summary>
        /// The parameterless constructor leaves every link null. The two-argument one sets the
        /// passport and the property type, but StudyYear and Data are still left for the caller to
        /// set.
        /// </summary>
        public MuoProperty() { }

        public MuoProperty(MuoPassport muoPassport, MuoPropertyType muoPropertyType)
        {
            MuoPassport = muoPassport;
            MuoPropertyType = muoPropertyType;
        }

        public virtual MuoPassport MuoPassport { get; set; }
        public virtual MuoPropertyType MuoPropertyType { get; set; }
        public virtual StudyYear StudyYear { get; set; }
        public virtual string Data { get; set; }
    }

    /// <summary>Значение характеристики ОУ за учебный год.</summary>
    public class OuProperty : StuderObject
    {
        public virtual Ou Ou { get; set; }
        /// <summary>
        /// PropertyType is a plain int here, whereas MuoProperty links a MuoPropertyType entity.
        /// </summary>
        public virtual int PropertyType { get; set; }
        public virtual StudyYear StudyYear { get; set; }
        public virtual string Data { get; set; }
    }

    /// <summary>Пребывание учащегося в ОУ за период.</summary>
    public class StudentInOu : StuderObject
    {
        public StudentInOu()
        {
            // Period is created up front, so a new stay never has a null Period and callers can
            // set its dates directly.
            Period = new Period();
        }

        public virtual Student Student { get; set; }
        public virtual Ou Ou { get; set; }
        public virtual Period Period { get; set; }
    }

    /// <summary>Сводное движение учащихся района (прибыло / выбыло).</summary>
    public class SummaryMovement : StuderObject
    {
        /// <summary>
        /// Region is stored as text, not as a link, and the two counts are plain ints with no sign
        /// check.
        /// </summary>
        public virtual string Region { get; set; }
        public virtual int InCount { get; set; }
        public virtual int OutCount { get; set; }
    }

    /// <summary>Движение учащихся по ОУ района.</summary>
    public class DetailedMovement : StuderObject
    {
        public virtual string Region { get; set; }
        public virtual string Ou { get; set; }
        public virtual int InCount { get; set; }
        public virtual int OutCount { get; set; }
    }
}

namespace DB.Objects.Extentions
{
    public static class RegionExtentions
    {
        /// <summary>
        /// Builds the DTO from the passport's id, version, name and address. When the passport has
        /// no Address, the DTO's Address stays null rather than becoming an empty object, so
        /// callers must test for it.
        /// </summary>
        public static DtoMuoPassport ToDto(this MuoPassport passport)
        {
            var address = passport.Address;
            return new DtoMuoPassport
                       {
                           MuoPassportId = passport.Id,
                           Version = passport.Version,
                           Main = new DtoMuoMain
                                      {
                                          Name = passport.MuoName,
                                          Address = address == null ? null : new DtoAddress
                                                                                 {
                                                                                     PostIndex = address.PostIndex, Region = address.Region, District = address.District,
                                                                                     Settlement = address.Settlement, Street = address.Street, House = address.House, Flat = address.Flat
                                                                                 }
                                      }
                       };
        }

        /// <summary>
        /// main must not be null. A missing entity Address is created first. A null main.Address is
        /// replaced by a new DtoAddress, so the entity fields are overwritten with that object's
        /// defaults instead of keeping their old values.
        /// </summary>
        public static void UpdateFromDto(this MuoPassport passport, DtoMuoMain main)
        {
            passport.MuoName = main.Name;
            if (passport.Address == null)
                passport.Address = new Address();
            DtoAddress dto = main.Address ?? new DtoAddress();
            Address address = passport.Address;
            address.PostIndex = dto.PostIndex;
            address.Region = dto.Region;
            address.District = dto.District;
            address.Settlement = dto.Settlement;
            address.Street = dto.Street;
            address.House = dto.House;
            address.Flat = dto.Flat;
        }

        /// <summary>
        /// The passport id comes from the caller, not from property.MuoPassport, so the DTO carries
        /// whatever id is passed. StudyYear is not part of the result.
        /// </summary>
        public static DtoMuoProperty ToDto(this MuoProperty property, long muoPassportId)
        {
            return new DtoMuoProperty
                       {
                           MuoPropertyId = property.Id, MuoPassportId = muoPassportId,
                           MuoPropertyType = property.MuoPropertyType, Data = property.Data
                       };
        }

        /// <summary>
        /// Copies the six document fields onto an existing entity; its Id and its owning links are
        /// not touched.
        /// </summary>
        public static void UpdateFromDto(this OuDocument document, DtoOuDocument dto)
        {
            document.DocumentType = dto.DocumentType;
            document.Seria = dto.Seria;
            document.Number = dto.Number;
            document.WhoGaveIt = dto.WhoGaveIt;
            document.BeginDate = dto.BeginDate;
            document.EndDate = dto.EndDate;
        }
    }
}

/*
 * Defines the typed characteristics kept for a Muo. Each MuoPropertyType member carries a
 * MuoPropertyAttribute giving its folder and the PropertyDbType its text value must match, and
 * each folder names its parent through ParentFolderAttribute. MuoPropertyExt reads those
 * attributes by reflection, PropertyDbTypeExt checks a string against a type, and
 * DtoMuoProperty.Validate joins the two. The rest holds address, Kladr, passport, hierarchy,
 * portal and statistics transfer objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO.Dictionaries
{
    /// <summary>Тип значения характеристики.</summary>
    public enum PropertyDbType { String = 0, Int = 1, Double = 2, Date = 3 }

    public static class PropertyDbTypeExt
    {
        /// <summary>Какое значение допустимо для типа.</summary>
        public static string ValidText(this PropertyDbType type)
        {
            switch (type)
            {
                // Russian phrases naming what a valid value looks like; String and any unlisted
                // number fall through to the default.
                case PropertyDbType.Int: return "целое число";
                case PropertyDbType.Double: return "число";
                case PropertyDbType.Date: return "дата";
                default: return "строка";
            }
        }

        public static bool IsValid(this PropertyDbType type, string value)
        {
            // A null or empty value passes for every type, so a required value has to be checked
            // somewhere else.
            if (string.IsNullOrEmpty(value))
                return true;
            int i;
            double d;
            DateTime date;
            switch (type)
            {
                // Integer parse in the current culture: "12" passes, while "12.5" and numbers
                // outside the int range fail.
                case PropertyDbType.Int: return int.TryParse(value, out i);
                // NumberStyles.Float allows a sign, a decimal separator and an exponent but no
                // thousands separators, so "1e3" passes and "1 000" fails. The decimal separator
                // follows the current culture.
                case PropertyDbType.Double: return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out d);
                // Parsed in the current culture, so the accepted formats depend on the machine's
                // settings.
                case PropertyDbType.Date: return DateTime.TryParse(value, out date);
                // String, and any number that is not a member, accepts any text.
                default: return true;
            }
        }
    }

    /// <summary>Папка характеристик МУО; вложенность задаёт ParentFolder.</summary>
    public enum MuoPropertyFolder
    {
        /// <summary>
        /// Root has no ParentFolder attribute, and that missing attribute is what makes Parent()
        /// return null for it.
        /// </summary>
        Root = 0,
        [ParentFolder(Root)] Ous = 1,
        [ParentFolder(Root)] Staff = 2,
    }

    /// <summary>Характеристика МУО: папка и тип значения.</summary>
    public enum MuoPropertyType
    {
        /// <summary>
        /// Each member must carry MuoPropertyAttribute, because Folder() and DbType() read it and
        /// fail with NullReferenceException when it is absent.
        /// </summary>
        [MuoProperty(MuoPropertyFolder.Ous, PropertyDbType.Int)] OuCount = 1,
        [MuoProperty(MuoPropertyFolder.Ous, PropertyDbType.Int)] StudentCount = 2,
        [MuoProperty(MuoPropertyFolder.Staff, PropertyDbType.Int)] TeacherCount = 3,
        [MuoProperty(MuoPropertyFolder.Staff, PropertyDbType.String)] HeadName = 4,
        [MuoProperty(MuoPropertyFolder.Root, PropertyDbType.Date)] FoundationDate = 5,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParentFolderAttribute : Attribute
    {
        public ParentFolderAttribute(MuoPropertyFolder parent)
        {
            Parent = parent;
        }

        public MuoPropertyFolder Parent { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class MuoPropertyAttribute : Attribute
    {
        public MuoPropertyAttribute(MuoPropertyFolder folder, PropertyDbType dbType)
        {
            Folder = folder;
            DbType = dbType;
        }

        public MuoPropertyFolder Folder { get; private set; }
        public PropertyDbType DbType { get; private set; }
    }

    public static class MuoPropertyExt
    {
        private static T Attribute<T>(object value) where T : Attribute
        {
            // Finds the enum field by its name from ToString. For an undefined number ToString
            // gives digits, GetField returns null and the call throws NullReferenceException. A
            // field with no such attribute gives null through FirstOrDefault.
            return (T)value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(T), false).FirstOrDefault();
        }

        /// <summary>Родительская папка; у корня - null.</summary>
        public static MuoPropertyFolder? Parent(this MuoPropertyFolder folder)
        {
            var attribute = Attribute<ParentFolderAttribute>(folder);
            // For example, Ous.Parent() is Root and Root.Parent() is null, so a walk up the
            // folders stops at Root.
            return attribute == null ? (MuoPropertyFolder?)null : attribute.Parent;
        }

        public static MuoPropertyFolder Folder(this MuoPropertyType type)
        {
            // For example, HeadName.Folder() is Staff and HeadName.DbType() is String.
            return Attribute<MuoPropertyAttribute>(type).Folder;
        }

        public static PropertyDbType DbType(this MuoPropertyType type)
        {
            return Attribute<MuoPropertyAttribute>(type).DbType;
        }
    }

    [Serializable] public class MuoPropertyFolderEx : DtoEnumItem<MuoPropertyFolder> { }

    [Serializable]
    public class MuoPropertyTypeEx : DtoEnumItem<MuoPropertyType>
    {
        /// <summary>
        /// Returns the caption, just as the base class does.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// The node kinds used by DtoFilialsHierarchy.Type.
    /// </summary>
    public enum OuFilialHierarchyType { MuoNode = 0, OuNode = 1, FilialNode = 2 }
}

namespace Contracts.DTO.Dictionaries.Kladr
{
    /// <summary>Объект КЛАДР: название, сокращение типа ("г", "ул"), код.</summary>
    [Serializable]
    public class KladrObject
    {
        public string Name { get; set; }
        public string Socr { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// The subclasses add no members; only the type tells which level an object belongs to.
    /// </summary>
    [Serializable] public class KladrRegion : KladrObject { }
    [Serializable] public class KladrDistrict : KladrObject { }
    [Serializable] public class KladrSettlement : KladrObject { }
    [Serializable] public class KladrStreet : KladrObject { }
}

namespace Contracts.DTO
{
    [Serializable]
    public class DtoAddress
    {
        public string PostIndex { get; set; }
        public string Region { get; set; }
        public string District { get; set; }
        public string Settlement { get; set; }
        public string Street { get; set; }
        public string House { get; set; }
        public string Flat { get; set; }
    }

    /// <summary>Паспорт ОУ: общие сведения, дополнительные сведения, коды.</summary>
    [Serializable]
    public class DtoOuPassport
    {
        public DtoOuGeneralData GeneralData { get; set; }
        public DtoOuAdditionalInfo AdditionalInfo { get; set; }
        public DtoOuCodes Codes { get; set; }
    }

    [Serializable]
    public class DtoOuGeneralData
    {
        public string IxmenexCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Founders { get; set; }
        public string EGEResponsible { get; set; }
    }

    [Serializable]
    public class DtoOuAdditionalInfo
    {
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string WebSite { get; set; }
        public DateTime? AttestationOuDate { get; set; }
        public DateTime? UstavOuDate { get; set; }
        public DateTime? OpenOuDate { get; set; }
    }

    [Serializable]
    public class DtoOuCodes
    {
        public string OKPO { get; set; }
        public string OKATO { get; set; }
        public string OKOGU { get; set; }
    }
}

namespace Contracts.DTO.Muo
{
    [Serializable]
    public class DtoMuoMain
    {
        public string Name { get; set; }
        public DtoAddress Address { get; set; }
    }

    [Serializable]
    public class DtoMuoPassport
    {
        public long MuoPassportId { get; set; }
        public long Version { get; set; }
        public DtoMuoMain Main { get; set; }
    }

    [Serializable]
    public class DtoMuoPropertyFolder
    {
        /// <summary>
        /// The folder is fixed at construction and Children starts empty; Text is set afterwards.
        /// </summary>
        public DtoMuoPropertyFolder(MuoPropertyFolder folder)
        {
            Folder = folder;
            Children = new List<DtoMuoPropertyFolder>();
        }

        public MuoPropertyFolder Folder { get; private set; }
        public string Text { get; set; }
        public IList<DtoMuoPropertyFolder> Children { get; set; }
    }

    /// <summary>Значение характеристики МУО за год; MuoPropertyId -1 - значения ещё нет.</summary>
    [Serializable]
    public class DtoMuoProperty
    {
        public long MuoPropertyId { get; set; }
        public long MuoPassportId { get; set; }
        public MuoPropertyType MuoPropertyType { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Derived on every read through the MuoPropertyType attribute, so an undefined
        /// MuoPropertyType throws here.
        /// </summary>
        public PropertyDbType DbType
        {
            get { return MuoPropertyType.DbType(); }
        }

        /// <summary>Значение подходит к типу характеристики.</summary>
        public bool Validate()
        {
            // For example, TeacherCount with Data "12" is valid, "abc" is not, and an empty Data
            // is always valid.
            return DbType.IsValid(Data);
        }
    }
}

namespace Contracts.DTO.FilialHierarchy
{
    /// <summary>Узел дерева МУО - ОУ - филиалы.</summary>
    [Serializable]
    public class DtoFilialsHierarchy
    {
        public long Id { get; set; }
        public OuFilialHierarchyType Type { get; set; }
        public string ShortText { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Child nodes of the same type, which make the MUO, OU and filial tree; the list is not
        /// created here.
        /// </summary>
        public IList<DtoFilialsHierarchy> Ous { get; set; }
    }
}

namespace Contracts.DTO.Portal
{
    [Serializable]
    public class DtoRequestedStudent
    {
        public long Id { get; set; }
        public Components.Fio Fio { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Seria { get; set; }
        public string Number { get; set; }
        /// <summary>Учащийся уже не числится ни в одном ОУ.</summary>
        public bool IsLeftOu { get; set; }
    }

    [Serializable]
    public class DtoRequestedStudents
    {
        /// <summary>
        /// Not created here, so it is null until set.
        /// </summary>
        public IList<DtoRequestedStudent> Students { get; set; }
    }
}

namespace Contracts.DTO.Statistics
{
    [Serializable]
    public class DtoRegionWithCount
    {
        public long RegionAppServerId { get; set; }
        public string Name { get; set; }
        public int StudentsCount { get; set; }
    }

    [Serializable]
    public class DtoOuWithCount
    {
        public long OuId { get; set; }
        public string Name { get; set; }
        public int StudentsCount { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassInfo
    {
        public long SchoolClassId { get; set; }
        public string Text { get; set; }
        public string ClassMaster { get; set; }
        public int StudentsCount { get; set; }
    }

    [Serializable]
    public class DtoOuInfo
    {
        public string IxmenexCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Boss { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string WebSite { get; set; }
        public string Founders { get; set; }
        public string Okpo { get; set; }
        public string Okato { get; set; }
        public string Okogu { get; set; }
        public DateTime? AttestationDate { get; set; }
        public DateTime? UstavDate { get; set; }
        public DateTime? OpenDate { get; set; }
        public string EGEResponsible { get; set; }
    }

    [Serializable]
    public class DtoRegionMovement
    {
        public string Region { get; set; }
        /// <summary>
        /// Counts in and out for one region; nothing here relates them to the per-Ou figures in
        /// DtoRegionMovementInfo.
        /// </summary>
        public int InCount { get; set; }
        public int OutCount { get; set; }
    }

    [Serializable]
    public class DtoOuMovement
    {
        public string Ou { get; set; }
        public int InCount { get; set; }
        public int OutCount { get; set; }
    }

    [Serializable]
    public class DtoRegionMovementInfo
    {
        public string Region { get; set; }
        public IList<DtoOuMovement> Ous { get; set; }
    }
}

namespace Contracts.DTO.Portal
{
    /// <summary>Карточка учащегося, выдаваемая на портал.</summary>
    [Serializable]
    public class DtoStudentCard
    {
        public DtoStudent Student { get; set; }
        /// <summary>
        /// Documents and Ous are plain strings, already in display form; both lists stay null until
        /// set.
        /// </summary>
        public List<string> Documents { get; set; }
        public List<string> Ous { get; set; }
    }
}

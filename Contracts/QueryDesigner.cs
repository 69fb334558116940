using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.QueryDesigner;

namespace Contracts.QueryDesigner
{
    /// <summary>
    /// Схема конструктора запросов: классы и перечисления, которые он предлагает, под русскими именами.
    /// </summary>
    [Serializable]
    public class Schema
    {
        public Schema(IEnumerable<ClassMetadata> classes)
        {
            Classes = classes.ToList();
        }

        public IList<ClassMetadata> Classes { get; private set; }
    }

    /// <summary>Тип значения: простой (строка, число, дата...) или класс схемы.</summary>
    [Serializable]
    public class TypeMetadata
    {
        public TypeMetadata(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Простой тип свойства (и его Nullable); null - тип не простой.</summary>
        public static TypeMetadata TryCreateSimpleType(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsEnum)
                return null;
            if (underlying == typeof(string))
                return new TypeMetadata("Строка");
            if (underlying == typeof(DateTime))
                return new TypeMetadata("Дата");
            if (underlying == typeof(bool))
                return new TypeMetadata("Логическое");
            if (underlying == typeof(double) || underlying == typeof(float) || underlying == typeof(decimal))
                return new TypeMetadata("Число");
            if (underlying.IsPrimitive)
                return new TypeMetadata("Целое");
            return null;
        }
    }

    [Serializable]
    public class ClassMetadata : TypeMetadata
    {
        private readonly List<PropertyMetadata> properties = new List<PropertyMetadata>();

        public ClassMetadata(string name, IEnumerable<string> aliases)
            : base(name)
        {
            Aliases = aliases.ToList();
        }

        /// <summary>Имена класса в коде: короткое и полное.</summary>
        public IList<string> Aliases { get; private set; }

        public IList<PropertyMetadata> Properties
        {
            get { return properties; }
        }

        /// <summary>Составная часть сущности (ФИО, период), а не сущность.</summary>
        public bool IsComponent { get; set; }

        public bool IsStringDictionary { get; set; }

        public void AddProperty(PropertyMetadata property)
        {
            properties.Add(property);
        }
    }

    /// <summary>Перечисление; его значения с подписями отдаёт IQueryDesignerService.GetEnum(EnumType).</summary>
    [Serializable]
    public class EnumMetadata : ClassMetadata
    {
        public EnumMetadata(Type enumType, string name, IEnumerable<string> aliases)
            : base(name, aliases)
        {
            EnumType = enumType;
        }

        public Type EnumType { get; private set; }
    }

    [Serializable]
    public class PropertyMetadata
    {
        public PropertyMetadata(TypeMetadata propertyType, string name, IEnumerable<string> aliases)
        {
            PropertyType = propertyType;
            Name = name;
            Aliases = aliases.ToList();
        }

        public string Name { get; private set; }

        /// <summary>Имя свойства в коде (у свойств части - путь через точку).</summary>
        public IList<string> Aliases { get; private set; }

        public TypeMetadata PropertyType { get; private set; }
    }

    /// <summary>Свойство-список: PropertyType - тип элемента.</summary>
    [Serializable]
    public class ListPropertyMetadata : PropertyMetadata
    {
        public ListPropertyMetadata(TypeMetadata propertyType, string name, IEnumerable<string> aliases)
            : base(propertyType, name, aliases)
        {
        }
    }
}

namespace Contracts.Attributes
{
    /// <summary>
    /// Русское имя класса, перечисления или свойства в конструкторе запросов; в запросе пишется
    /// NormalizedName (пробелы - подчёркивания).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Property)]
    public class RussianNamesAttribute : Attribute
    {
        public RussianNamesAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string NormalizedName
        {
            get { return Regex.Replace(Name.Trim(), @"\s+", "_"); }
        }
    }

    /// <summary>Класс - составная часть сущности: его свойства показываются в свойствах владельца.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute
    {
    }
}

namespace Contracts.DTO.Dictionaries
{
    /// <summary>Значение перечисления с подписью, без типа перечисления.</summary>
    [Serializable]
    public class DtoEnumDict : BaseDtoDictionaryItem
    {
        public DtoEnumDict(object value, string text)
        {
            Value = Convert.ToUInt64(value);
            Text = text;
        }
    }
}

namespace Contracts.DTO
{
    /// <summary>Сохранённое полотно конструктора запросов.</summary>
    [Serializable]
    public class DtoXmlDiagram
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

namespace Contracts.Services
{
    public interface IQueryDesignerService
    {
        Schema GetClassSchema();
        IList<DtoEnumDict> GetEnum(Type enumType);
        /// <summary>Запускает запрос задачей; строки - в результате задачи (ITaskService.GetTask).</summary>
        long StartQueryAsync(string query);
        void SaveDiagram(string diagramName, string xml);
        string LoadDiagram(string diagramName);
        string LoadDiagramFromFile(string fileName);
        bool IsDiagramNameAvailable(string name);
        IList<DtoXmlDiagram> GetDiagramList();
    }
}

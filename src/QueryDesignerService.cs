/*
 * Serves a query designer: it builds a metadata schema of annotated types by reflection, runs user
 * queries in the background and stores diagrams as files. GetClassSchema scans two assemblies once
 * and keeps the result in a static field, so every instance of the service shares it.
 * StartQueryAsync first expands %%...%% macros, then swaps Russian keywords for SQL keywords,
 * records an audit entry and hands an ExtractTask to the task service. Diagrams are .qdd XML files
 * in one directory, and every name-based call resolves its path through GetDiagramFilePath.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.Exceptions;
using Contracts.QueryDesigner;
using Contracts.Services;
using Contracts.Utils;
using DB;
using DB.Dao.Interfaces;
using DB.Objects;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    public class QueryDesignerService : IQueryDesignerService
    {
        /// <summary>
        /// Maps Russian query keywords to SQL keywords. The dictionary ignores case, so any
        /// capitalisation of a matched keyword finds its entry. ReplaceRussianRx builds its
        /// alternation from these keys.
        /// </summary>
        private readonly IDictionary<string, string> keywords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                                                                {
                                                                    { "выбрать", "select" },
                                                                    { "из", "from" },
                                                                    { "где", "where" },
                                                                    { "соединить с", "left join" },
                                                                    { "и", "and" },
                                                                    { "или", "or" },
                                                                    { "не", "not" },
                                                                    { "сумма", "sum" },
                                                                    { "колво", "count" },
                                                                    { "мин", "min"},
                                                                    { "макс", "max" },
                                                                    { "среднее", "avg"},
                                                                    { "сгруппировать", "group by" },
                                                                    { "между", "between"},
                                                                    {"в", "in"}
                                                                };
        /// <summary>
        /// Static cache filled by the first GetClassSchema call and returned as is on every later
        /// call.
        /// </summary>
        private static Schema schema;
        private Regex replaceRussianRx;
        /// <summary>
        /// These services are set from outside. Their getters are private, so only this class reads
        /// them.
        /// </summary>
        public ITaskService TaskService { private get; set; }

        public IDictionaryService DictionaryService { private get; set; }

        public IQueryDao QueryDao { private get; set; }

        public IContextService ContextService { private get; set; }

        public IAuditService AuditService { private get; set; }



        /// <summary>
        /// Keeps only exported types that carry RussianNamesAttribute and whose name does not end
        /// in "Ex". Each type's aliases are its short name and its full name.
        /// </summary>
        public Schema GetClassSchema()
        {
            if(schema != null)
                return schema;
        
            var assemblies = new[]
                {
                    Assembly.GetAssembly(typeof(Ou)),
                    Assembly.GetAssembly(typeof(ClassTypeEx))
                };

            var classes =
                (from a in assemblies
                 from t in a.GetExportedTypes()
                 from att in t.GetCustomAttributes(typeof(RussianNamesAttribute), true)
                 where !t.Name.EndsWith("Ex")
                 let rn = (RussianNamesAttribute)att
                 select new ClassDef
                            {
                                Type = t,
                                ClassMetadata = t.IsEnum ? new EnumMetadata(t, rn.NormalizedName, new[] { t.Name, t.FullName }) : new ClassMetadata(rn.NormalizedName, new[] { t.Name, t.FullName })
                            })
                    .ToList();


            foreach (var classDef in classes)
            {
                // Flags must be set before the property loop, because that loop sorts on
                // IsComponent and ProcessComponentProps reads it.
                classDef.ClassMetadata.IsComponent = classDef.Type.GetCustomAttributes(typeof(ComponentAttribute), false).Length > 0;
                classDef.ClassMetadata.IsStringDictionary = classDef.Type.BaseType == typeof(BaseDtoDictionaryItem);
            }

            // The Schema receives the metadata objects before any properties are added. The loops
            // below fill those same objects, so the schema only becomes complete when they finish.
            var result = new Schema(from p in classes select p.ClassMetadata);

            // Component classes come first, so their property lists are filled before other
            // classes flatten them in ProcessComponentProps.
            foreach (var classDef in classes.OrderByDescending(p => p.ClassMetadata.IsComponent))
            {
                // Name is the attribute's normalized name and Alias is the CLR property name, so
                // the roles are swapped compared with the variable names.
                var classPropsDef = from p in classDef.Type.GetProperties()
                                    from att in p.GetCustomAttributes(typeof(RussianNamesAttribute), true)
                                    let rn = (RussianNamesAttribute)att
                                    select new { Type = p.PropertyType, Name = rn.NormalizedName, Alias = p.Name };

                foreach (var t in classPropsDef)
                {
                    var propType = t.Type;
                    TypeMetadata propMd;
                    var isListProp = false;
                    if (propType == typeof(byte[]))
                    {                        
                        // byte[] properties never appear in the schema.
                        continue;
                    }

                    // Only the exact IDictionary<,> and IList<> interface types count as lists. A
                    // dictionary contributes its value type and a list its element type. A
                    // property declared as List<T> is not treated as a list here.
                    if (t.Type.IsGenericType && t.Type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    {
                        isListProp = true;
                        propType = t.Type.GetGenericArguments()[1];
                    }
                    else if (t.Type.IsGenericType && t.Type.GetGenericTypeDefinition() == typeof(IList<>))
                    {
                        isListProp = true;
                        propType = t.Type.GetGenericArguments()[0];
                    }

                    propMd = TypeMetadata.TryCreateSimpleType(propType);
                    var propTypeToResolve = propType;
                    if (propMd == null)
                    {
                        // Unwraps Nullable<T> only after the simple-type check has failed, then
                        // looks the type up among the scanned classes.
                        propTypeToResolve = ConvertFromNullable(propTypeToResolve);
                        var classData = classes.Where(p => p.Type == propTypeToResolve).Select(p => p.ClassMetadata).FirstOrDefault();
                        propMd = classData;

                        ProcessComponentProps(classDef, classData, classes, t.Name, t.Alias);
                    }
                    // Throws when the property type is neither a simple type nor one of the
                    // scanned classes.
                    KAssert.IsNotNull(propMd, string.Format("Не определен тип {0} свойства {1} в классе {2}", propType, t.Alias, classDef.ClassMetadata.Aliases.FirstOrDefault()));
                    var propData = !isListProp
                        ? new PropertyMetadata(propMd, t.Name, new[] { t.Alias })
                        : new ListPropertyMetadata(propMd, t.Name, new[] { t.Alias });

                    classDef.ClassMetadata.AddProperty(propData);
                }
            }

            schema = result;
            return schema;
        }

        /// <summary>
        /// Flattens a component's properties into the owning class. Example: a property named A
        /// with alias Addr whose type is a component with property B (alias City) adds a property
        /// "A.B" with aliases "Addr.City". The component property itself is still added by the
        /// caller. A nested known class recurses with the name "A.B" and the alias "Addr." plus
        /// that class's first alias. The recursion adds properties only when the nested class is
        /// also a component.
        /// </summary>
        private static void ProcessComponentProps(ClassDef classDef, ClassMetadata classMetadata, List<ClassDef> classes, string propDefName, string propDefAlias)
        {
            if (classMetadata != null && classMetadata.IsComponent)
            {
                foreach (var property in classMetadata.Properties)
                {
                    // Matches on the metadata Name, not on the CLR type.
                    var propClass = classes.FirstOrDefault(t => t.ClassMetadata.Name == property.PropertyType.Name);
                    var propName = string.Format("{0}.{1}", propDefName, property.Name);

                    if (propClass != null && propClass.ClassMetadata != null)
                    {
                        var propAlias = propClass.ClassMetadata.Name;
                        if (propClass.ClassMetadata.Aliases.Any())
                        {
                            propAlias = propClass.ClassMetadata.Aliases.First();
                        }
                        else
                        {
                            throw new IxmenexException(propAlias + " not aliased");
                        }
                        var newDefPropAlias = string.Format("{0}.{1}", propDefAlias, propAlias);
                        ProcessComponentProps(classDef, propClass.ClassMetadata, classes, propName, newDefPropAlias);
                    }

                    var aliases = property.Aliases.Select(t => string.Format("{0}.{1}", propDefAlias, t)).ToList();
                    var newProperty = new PropertyMetadata(property.PropertyType, propName, aliases);
                    classDef.ClassMetadata.AddProperty(newProperty);
                }
            }
        }


        /// <summary>
        /// MarkValue is built here: its zero member is left out and ToStringValue supplies each
        /// label. Every other enum type goes to DictionaryService.
        /// </summary>
        public IList<DtoEnumDict> GetEnum(Type enumType)
        {
            if (enumType == typeof (MarkValue))
                return Enum.GetValues(typeof (MarkValue)).Cast<MarkValue>()
                    .Where(t => t != 0)
                    .Select(t => new DtoEnumDict(t, t.ToStringValue())).ToList();

            return DictionaryService.GetUntyped(enumType);
        }


        [Transaction(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.QueryBuilder)]
        public long StartQueryAsync(string query)
        {
            // Macros are expanded before keyword translation, because the macro texts are Russian
            // and would no longer match once keywords were replaced.
            var q = PreprocessMacros(query);
            var replaced = ReplaceRussianRx.Replace(q, RusReplacer);
            var t = new ExtractTask(QueryDao, replaced);


            // The audit entry stores the query as the user typed it, not the translated text.
            AuditService.Save(AuditEventType.QueryDesignerQuery, query);

            // The task service receives the start and stop delegates of the same ExtractTask
            // instance.
            return TaskService.Start(t.StartExtract, t.StopExtract, null);
        }


        #region Работа с полотнами
        private static string GetDiagramsPath()
        {
            // A relative path, resolved against the process's current working directory.
            return @"..\..\diagrams";
        }

        private static string GetDiagramFilePath(string diagramName)
        {
            // A separator is appended to the base path so that the prefix check cannot accept a
            // sibling directory whose name starts the same way.
            var basePath = Path.GetFullPath(GetDiagramsPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;
            var fileName = Path.GetFullPath(Path.Combine(basePath, diagramName + ".qdd"));
            // Rejects names that leave the directory after resolution. For example, "..\x"
            // resolves above the base path, so it throws ArgumentException.
            if (!fileName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Недопустимое имя полотна", "diagramName");
            return fileName;
        }

        public void SaveDiagram(string diagramName, string xml)
        {
            var fileName = GetDiagramFilePath(diagramName);
            // Passing false overwrites any existing file.
            using (var writer = new StreamWriter(fileName, false))
            {
                writer.Write(xml);
            }
        }

        public string LoadDiagram(string diagramName)
        {
            var fileName = GetDiagramFilePath(diagramName);
            return LoadDiagramFromFile(fileName);
        }

        public string LoadDiagramFromFile(string fileName)
        {
            // Here false turns off byte-order-mark encoding detection. The path is used as given.
            using (var reader = new StreamReader(fileName, false))
            {
                return reader.ReadToEnd();
            }
        }

        public bool IsDiagramNameAvailable(string name)
        {
            // Trimmed names are compared without regard to case. Only files that have a
            // Description appear in the list, so a .qdd file without one does not make its name
            // unavailable.
            return GetDiagramList().Where(d => d.Name.Trim().ToUpper() ==name.Trim().ToUpper()).Count()==0;
        }

        public IList<DtoXmlDiagram> GetDiagramList()
        {
            // Scans only the top level of the diagrams directory. XML that fails to parse makes
            // GetDiagram throw, which aborts the whole list.
            var filesList = Directory.GetFiles(GetDiagramsPath(), "*.qdd", SearchOption.TopDirectoryOnly);
            var result = new List<DtoXmlDiagram>();

            foreach (var fileName in filesList)
            {
                var diagram = GetDiagram(fileName);
                if (diagram != null)
                    result.Add(diagram);
            }
            return result; 
        }

        private static DtoXmlDiagram GetDiagram(string fileName)
        {
            using (var reader = new StreamReader(fileName))
            {
                var document = new XmlDocument();
                // A null resolver stops the document from loading external resources while
                // parsing.
                document.XmlResolver = null;
                document.Load(reader);

                var node = document.SelectSingleNode("/Diagram/Description");
                if (node != null)
                    return new DtoXmlDiagram
                    {
                        Name = Path.GetFileNameWithoutExtension(fileName),
                        Description = node.InnerText
                    };

                // A file without a /Diagram/Description node is left out of the list.
                return null;
            }
        }
        #endregion






        private Regex ReplaceRussianRx
        {
            get
            {
                if (replaceRussianRx == null)
                {
                    // Строки в кавычках совпадают целиком, и RusReplacer оставляет их как есть
                    string pattern = string.Format(@"'[^']*'|\b({0})\b", string.Join("|", keywords.Keys.ToArray()));
                    // Keywords are only replaced when whole words match. "соединить с" matches
                    // only with exactly one space between its words.
                    replaceRussianRx = new Regex(pattern, RegexOptions.IgnoreCase);
                }

                return replaceRussianRx;
            }
        }

        /// <summary>
        /// Заменить ключевое слово ведомости, написанное по-русски на
        /// ключевое слово, написанное по-английски
        /// </summary>
        private string RusReplacer(Match match)
        {
            // Group 1 fails when the match was a quoted string, so the literal is returned
            // unchanged.
            if (!match.Groups[1].Success)
                return match.Value;
            if (keywords.ContainsKey(match.Value))
                return keywords[match.Value];

            // Reached when the regex matched a keyword but the dictionary lookup did not find it.
            throw new InvalidExpressionException("Invalid russian token " + match.Value);
        }

        /// <summary>
        /// The lazy %%...%% pattern captures each macro separately, even when two sit next to each
        /// other.
        /// </summary>
        private static readonly Regex regex = new Regex(@"(%%.*?%%)+?");

        private string PreprocessMacros(string queryText)
        {
            // Matches are taken from the original text while queryText changes. Each Replace
            // substitutes every occurrence of that macro text at once.
            for (var match = regex.Match(queryText, 0); match.Success; match = match.NextMatch())
            {
                var macro = match.Result("$1");
                queryText = queryText.Replace(macro, ReplaceMacro(macro));
            }

            return queryText;
        }

        /// <summary>
        /// Context-dependent macros become values from ContextService. The date macro is wrapped in
        /// # and written as a short date string. Unknown macros are returned unchanged and stay in
        /// the query.
        /// </summary>
        private string ReplaceMacro(string str)
        {
            switch (str)
            {
                case "%%Текущее ОУ%%":
                    return ContextService.OuId.ToString();
                case "%%Текущая Дата%%":
                    return string.Format("#{0}#", ContextService.Now.ToShortDateString());
                case "%%Текущий учебный план%%":
                    return ContextService.StudyPlanId.ToString();
                case "%%Текущий учебный год%%":
                    return ContextService.StudyYearId.ToString();
            }
            return str;
        }

        /// <summary>
        /// Gives the task service one query's start and stop callbacks.
        /// </summary>
        private class ExtractTask
        {
            private readonly IQueryDao queryDao;
            private readonly string query;
            private bool needStop;


            public void StopExtract()
            {
                needStop = true;
            }

            public ExtractTask(IQueryDao queryDao, string query)
            {
                this.queryDao = queryDao;
                this.query = query;
            }

            public void StartExtract(TaskAsyncResult asyncResult)
            {
                // The DAO receives a reference to the needStop field, so a StopExtract call that
                // happens while the query runs is visible through that reference.
                queryDao.StartQueryAsync(query, asyncResult, ref needStop);
            }
        }


        /// <summary>
        /// Turns Nullable&lt;T&gt; into T, for example int? into int. Any other type, generic or
        /// not, is returned unchanged.
        /// </summary>
        private static Type ConvertFromNullable(Type propType)
        {
            if (!propType.IsGenericType) return propType;

            var genType = propType.GetGenericTypeDefinition();
            if (genType != typeof (Nullable<>)) return propType;

            return propType.GetGenericArguments()[0];
        }
    }

    /// <summary>
    /// Pairs a reflected type with its metadata while GetClassSchema builds the schema.
    /// </summary>
    class ClassDef
    {
        public Type Type { get; set; }
        public ClassMetadata ClassMetadata { get; set; }
    }
}

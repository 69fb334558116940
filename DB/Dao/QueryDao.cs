/*
 * Turns a query-designer query into HQL and runs it read-only, collecting each row as an array of
 * values. ToHql splits the text into tokens with one regular expression and marks the names that
 * start the from section or follow its commas. It records which class each alias stands for, join
 * paths included, and then rewrites the text. Entity names become the entity's alias, dotted paths
 * that start with an alias become property paths, and #date# literals become numbered parameters.
 * Unresolved names containing non-ASCII letters are rejected, while ASCII words pass through as
 * HQL; SessionFactory and QueryDesignerService must be set before a query is started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Contracts.DTO;
using Contracts.Exceptions;
using Contracts.QueryDesigner;
using Contracts.Services;
using DB.Dao.Interfaces;
using NHibernate;

namespace DB.Dao.Interfaces
{
    public interface IQueryDao
    {
        /// <summary>
        /// Выполняет запрос конструктора (ключевые слова уже английские, имена классов и свойств - русские
        /// имена схемы, даты - #дата#); строки (object[]) кладёт в result.Result; needStop прерывает чтение.
        /// </summary>
        void StartQueryAsync(string query, TaskAsyncResult result, ref bool needStop);
    }
}

namespace DB.Dao
{
    /// <summary>
    /// Запрос конструктора в HQL: русские имена классов - сущности, пути по русским именам свойств -
    /// пути по свойствам, #дата# - параметр. Выполняется в своей сессии: задача идёт в своём потоке.
    /// </summary>
    public class QueryDao : IQueryDao
    {
        /// <summary>
        /// Alternatives are tried in order: quoted strings with doubled quotes, #...# dates,
        /// numbers, dotted identifiers, whitespace, then any single other character. Strings match
        /// first, so nothing inside them is ever rewritten.
        /// </summary>
        private static readonly Regex tokenRx = new Regex(
            @"(?<str>'(?:[^']|'')*')|(?<date>#[^#]*#)|(?<num>\d+(?:\.\d+)?)|(?<id>[\p{L}_][\p{L}\p{N}_]*(?:\.[\p{L}_][\p{L}\p{N}_]*)*)|(?<space>\s+)|(?<other>.)");

        /// <summary>Слова, после которых не может стоять псевдоним класса.</summary>
        private static readonly string[] notAliases = { "where", "left", "right", "inner", "outer", "full", "join", "group", "order", "having", "on", "with", "fetch", "select", "from" };

        public ISessionFactory SessionFactory { get; set; }

        public IQueryDesignerService QueryDesignerService { get; set; }

        public void StartQueryAsync(string query, TaskAsyncResult result, ref bool needStop)
        {
            // ToHql fills this dictionary while it rewrites dates, so it has to exist before the
            // call and its entries are bound after it.
            var parameters = new Dictionary<string, object>();
            string hql = ToHql(query, QueryDesignerService.GetClassSchema(), parameters);

            var rows = new List<object[]>();
            // A session of its own is opened and disposed here. It is set read-only, so the
            // entities it loads are not tracked for changes.
            using (ISession session = SessionFactory.OpenSession())
            {
                session.DefaultReadOnly = true;
                IQuery q = session.CreateQuery(hql);
                foreach (var p in parameters)
                    q.SetParameter(p.Key, p.Value);
                // Enumerable reads rows one at a time. needStop is passed by ref and checked
                // before each row, so a stop set by the caller ends the reading, and the rows read
                // so far are still stored.
                foreach (object row in q.Enumerable())
                {
                    if (needStop)
                        break;
                    // A query that selects a single column yields plain values rather than arrays,
                    // so each is wrapped to keep every row an array.
                    var values = row as object[] ?? new[] { row };
                    rows.Add(values.Select(v => Plain(v)).ToArray());
                }
            }
            result.Result = rows;
        }

        /// <summary>Значение, которое читает клиент: простые как есть, прочие - строкой.</summary>
        private static object Plain(object value)
        {
            // Strings, numbers, dates, enums and null pass through unchanged; entities and other
            // objects become their ToString text.
            return value == null || value is string || value is ValueType ? value : value.ToString();
        }

        private static string ToHql(string query, Schema schema, IDictionary<string, object> parameters)
        {
            // Only real entities can be from elements; components and enums are excluded.
            var entities = schema.Classes.Where(c => !c.IsComponent && !(c is EnumMetadata)).ToList();
            // Whitespace tokens are dropped, and alias lookups below ignore case, like every
            // keyword and name check here.
            var tokens = tokenRx.Matches(query).Cast<Match>().Where(m => !m.Groups["space"].Success).ToList();
            var aliases = new Dictionary<string, ClassMetadata>(StringComparer.OrdinalIgnoreCase);
            var implicitAliases = new HashSet<int>();

            // элементы from: первое имя после from и имена после запятых до конца раздела from
            var fromElements = new bool[tokens.Count];
            bool inFrom = false;
            for (int i = 0; i < tokens.Count; i++)
            {
                // The from section ends at a clause keyword, at a join, or at a closing
                // parenthesis that closes a subquery. For example, in "from A a, B b where" the
                // tokens A and B are from elements and a and b are not. inFrom is false at the
                // first token, so tokens[i - 1] is never read out of range.
                if (Is(tokens[i], "select", "where", "group", "order", "having", "join", "left", "right", "inner", "full") || tokens[i].Value == ")")
                    inFrom = false;
                fromElements[i] = inFrom && tokens[i].Groups["id"].Success && (Is(tokens[i - 1], "from") || tokens[i - 1].Value == ",");
                if (Is(tokens[i], "from"))
                    inFrom = true;
            }

            // объявления: "from Класс [as] п", "join путь [as] п"; класс без псевдонима - сам себе псевдоним
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].Groups["id"].Success)
                    continue;
                ClassMetadata declared = null;
                // соединяется только путь от псевдонима: по имени (entity join) прошёл бы класс, не предложенный схемой
                if (fromElements[i] || i > 0 && Is(tokens[i - 1], "join", "fetch") && !Is(tokens[i], "fetch", "all"))
                {
                    // A from element must name a schema entity, and a join target must be a path
                    // that starts at a known alias. A path ending in a property that is not a
                    // class gives a type that is not ClassMetadata, so no alias is declared for
                    // it; "fetch all" is passed over.
                    TypeMetadata found = fromElements[i] ? FindClass(entities, tokens[i].Value) : ResolvePath(aliases, tokens[i].Value, null);
                    if (found == null)
                        throw new IxmenexException(string.Format("Неизвестный класс '{0}' в запросе", tokens[i].Value));
                    declared = found as ClassMetadata;
                }
                if (declared == null)
                    continue;
                // An optional "as" is skipped. A following identifier that is not a clause word
                // becomes the alias, so in "from A where" the word where is never taken as an
                // alias.
                int next = i + 1 < tokens.Count && Is(tokens[i + 1], "as") ? i + 2 : i + 1;
                if (next < tokens.Count && tokens[next].Groups["id"].Success && !Is(tokens[next], notAliases))
                    aliases[tokens[next].Value] = declared;
                else if (fromElements[i])
                {
                    // With no alias given, the class name becomes its own alias, and its index is
                    // kept so the output repeats the name after the entity.
                    aliases[tokens[i].Value] = declared;
                    implicitAliases.Add(i);
                }
            }

            var hql = new StringBuilder();
            int pos = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                Match t = tokens[i];
                string text = t.Value;
                if (t.Groups["date"].Success)
                {
                    // Date literals get the names p0, p1 and so on, in order of appearance, and
                    // are parsed in the current culture.
                    string name = "p" + parameters.Count;
                    parameters[name] = DateTime.Parse(text.Trim('#'), CultureInfo.CurrentCulture);
                    text = ":" + name;
                }
                else if (t.Groups["id"].Success)
                {
                    ClassMetadata entity = FindClass(entities, text);
                    var path = new StringBuilder();
                    if (entity != null && fromElements[i])
                        text = entity.Aliases.Last() + (implicitAliases.Contains(i) ? " " + text : "");
                    else if (ResolvePath(aliases, text, path) != null)
                        text = path.ToString();
                    else if (!aliases.ContainsKey(text) && Regex.IsMatch(text, @"[^\x00-\x7F]"))
                        throw new IxmenexException(string.Format("Неизвестное имя '{0}' в запросе", text));
                }
                // The text between tokens is copied from the original query, so the whitespace and
                // layout dropped from the tokens still reach the output.
                hql.Append(query, pos, t.Index - pos).Append(text);
                pos = t.Index + t.Length;
            }
            return hql.Append(query.Substring(pos)).ToString();
        }

        private static bool Is(Match token, params string[] words)
        {
            return words.Contains(token.Value, StringComparer.OrdinalIgnoreCase);
        }

        private static ClassMetadata FindClass(IEnumerable<ClassMetadata> entities, string name)
        {
            // Returns the first entity whose name matches, ignoring case, or null.
            return entities.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// "псевдоним.Свойство.Свойство" - тип конца пути; hql получает путь по свойствам сущности.
        /// null - первое звено не псевдоним; неизвестное свойство - ошибка.
        /// </summary>
        private static TypeMetadata ResolvePath(IDictionary<string, ClassMetadata> aliases, string text, StringBuilder hql)
        {
            // For example, "a.P.Q" becomes "a", then "." and the first alias of P, then "." and
            // the first alias of Q; the alias is kept as written, and the type of Q is returned.
            string[] segments = text.Split('.');
            ClassMetadata current;
            if (segments.Length < 2 || !aliases.TryGetValue(segments[0], out current))
                return null;
            if (hql != null)
                hql.Append(segments[0]);
            TypeMetadata type = current;
            foreach (string segment in segments.Skip(1))
            {
                // Once a segment has a type that is not a class, current is null, so any further
                // segment fails as an unknown property.
                var property = current == null ? null
                    : current.Properties.FirstOrDefault(p => string.Equals(p.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    throw new IxmenexException(string.Format("Неизвестное свойство '{0}' в '{1}'", segment, text));
                if (hql != null)
                    hql.Append('.').Append(property.Aliases.First());
                type = property.PropertyType;
                current = type as ClassMetadata;
            }
            return type;
        }
    }
}

// Stand-in for Spring.NET's XML application context: one context of singletons built from the
// object definitions shipped with the server (<object id type>, <property name value|ref>,
// autowiring by name). Objects are created first and injected afterwards, so cyclic references
// between them work; object post-processors (the auto-proxy creator) may replace an object
// before it is injected anywhere.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Spring.Objects.Factory;
using Spring.Objects.Factory.Config;

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static readonly object sync = new object();
        private static IApplicationContext context;

        /// <summary>
        /// The context of the definitions file named by the appSetting "spring.objects"
        /// (default objects.xml beside the program), created on the first call.
        /// </summary>
        public static IApplicationContext GetContext()
        {
            lock (sync)
            {
                if (context == null)
                {
                    // Spring.NET's ContextRegistry takes its context from the spring/context
                    // configuration section; this stub reads a single file named by an appSetting
                    // instead.
                    string file = ConfigurationManager.AppSettings["spring.objects"] ?? "objects.xml";
                    context = new XmlApplicationContext(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
                }
                return context;
            }
        }

        public static void Clear()
        {
            lock (sync)
                context = null;
        }
    }

    public class XmlApplicationContext : IApplicationContext
    {
        private class Definition
        {
            public string Id;
            public Type Type;
            public XElement Element;
            public bool Autowire;
            public object Instance;   // the created object
            public object Exposed;    // what stands under the id: a proxy, or the instance
            public bool Configured;
            public bool Initialized;
        }

        private readonly List<Definition> definitions = new List<Definition>();
        private readonly Dictionary<string, Definition> byName = new Dictionary<string, Definition>();

        public XmlApplicationContext(string file)
        {
            XElement root = XElement.Load(file);
            bool defaultAutowire = (string)root.Attribute("default-autowire") == "byName";
            foreach (XElement e in root.Elements().Where(e => e.Name.LocalName == "object"))
            {
                var d = new Definition
                            {
                                Id = (string)e.Attribute("id") ?? Guid.NewGuid().ToString(),
                                Type = ResolveType((string)e.Attribute("type")),
                                Element = e,
                                Autowire = e.Attribute("autowire") == null ? defaultAutowire : (string)e.Attribute("autowire") == "byName"
                            };
                definitions.Add(d);
                byName[d.Id] = d;
            }

            // Every definition becomes one eagerly created singleton; a singleton="false" or
            // lazy-init attribute is ignored here, whereas Spring.NET honours both.
            foreach (Definition d in definitions)
                d.Instance = d.Exposed = Activator.CreateInstance(d.Type);

            var postProcessors = definitions.Where(d => d.Instance is IObjectPostProcessor).ToList();
            foreach (Definition p in postProcessors)
                Initialize(p);
            // Here post-processors see each object before its properties are injected or
            // AfterPropertiesSet runs; Spring.NET calls them around initialization, and
            // auto-proxying happens after it.
            foreach (Definition d in definitions.Except(postProcessors))
                foreach (Definition p in postProcessors)
                    d.Exposed = ((IObjectPostProcessor)p.Instance).PostProcess(d.Exposed, d.Id, this);

            foreach (Definition d in definitions)
                Configure(d);
            foreach (Definition d in definitions)
                Initialize(d);
        }

        private static Type ResolveType(string name)
        {
            Type type = Type.GetType(name);
            if (type == null)
                throw new TypeLoadException("Cannot resolve type " + name);
            return type;
        }

        public object GetObject(string name)
        {
            Definition d;
            if (!byName.TryGetValue(name, out d))
                throw new ArgumentException("No object named " + name);
            // A factory object always yields its product here; Spring.NET also returns the factory
            // itself when the name is prefixed with '&'.
            if (d.Instance is IFactoryObject)
            {
                Initialize(d);
                return ((IFactoryObject)d.Instance).GetObject();
            }
            return d.Exposed;
        }

        public object this[string name]
        {
            get { return GetObject(name); }
        }

        public object ConfigureObject(object target, string name)
        {
            Definition d = byName[name];
            Inject(target, d.Element, d.Autowire);
            return target;
        }

        private void Configure(Definition d)
        {
            if (d.Configured)
                return;
            d.Configured = true;
            Inject(d.Instance, d.Element, d.Autowire);
        }

        private void Initialize(Definition d)
        {
            Configure(d);
            if (d.Initialized)
                return;
            d.Initialized = true;
            var aware = d.Instance as IApplicationContextAware;
            if (aware != null)
                aware.ApplicationContext = this;
            var init = d.Instance as IInitializingObject;
            if (init != null)
                init.AfterPropertiesSet();
        }

        private void Inject(object target, XElement element, bool autowire)
        {
            Type type = target.GetType();
            var set = new HashSet<string>();
            foreach (XElement p in element.Elements().Where(e => e.Name.LocalName == "property"))
            {
                string name = (string)p.Attribute("name");
                PropertyInfo prop = type.GetProperty(name);
                if (prop == null)
                    throw new ArgumentException(string.Format("{0} has no property {1}", type, name));
                object value = p.Attribute("ref") != null
                                   ? GetObject((string)p.Attribute("ref"))
                                   : Convert((string)p.Attribute("value"), prop.PropertyType);
                prop.SetValue(target, value, null);
                set.Add(name);
            }
            if (!autowire)
                return;
            foreach (PropertyInfo prop in type.GetProperties())
            {
                if (set.Contains(prop.Name) || prop.GetSetMethod() == null || !byName.ContainsKey(prop.Name))
                    continue;
                object value = GetObject(prop.Name);
                if (prop.PropertyType.IsInstanceOfType(value))
                    prop.SetValue(target, value, null);
            }
        }

        private static object Convert(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }
}

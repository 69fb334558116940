// Stand-in for Spring.NET's ResourceSetMessageSource: an IMessageSource over .NET resources. ResourceManagers
// names them ("Namespace.Resources, Assembly", several separated by ';'); a message is the resource string
// of its id formatted with its arguments, or the id itself where no resource holds it.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Spring.Context.Support
{
    public class ResourceSetMessageSource : IMessageSource
    {
        private readonly List<ResourceManager> managers = new List<ResourceManager>();

        public string ResourceManagers
        {
            set
            {
                foreach (string[] name in value.Split(';').Select(n => n.Split(',')))
                    managers.Add(new ResourceManager(name[0].Trim(), Assembly.Load(name[1].Trim())));
            }
        }

        public string GetMessage(string name, params object[] arguments)
        {
            return string.Format(managers.Select(m => m.GetString(name)).FirstOrDefault(s => s != null) ?? name, arguments);
        }
    }
}

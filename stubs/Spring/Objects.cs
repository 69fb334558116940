// Stand-in for Spring.NET's object factory interfaces, as the server's code and its object
// definitions use them.
using System;
using Spring.Context;

namespace Spring.Objects.Factory
{
    /// <summary>Called once all properties of the object are set.</summary>
    public interface IInitializingObject
    {
        void AfterPropertiesSet();
    }

    /// <summary>An object whose product, not the object itself, stands under its name.</summary>
    public interface IFactoryObject
    {
        object GetObject();
    }
}

namespace Spring.Objects.Factory.Config
{
    /// <summary>May replace a created object (before its properties are set) with another, e.g. a proxy.</summary>
    public interface IObjectPostProcessor
    {
        object PostProcess(object instance, string name, IApplicationContext context);
    }
}

namespace Spring.Context
{
    public interface IApplicationContext
    {
        object GetObject(string name);
        object this[string name] { get; }
        /// <summary>Sets the target's properties as the named definition would set them.</summary>
        object ConfigureObject(object target, string name);
    }

    public interface IApplicationContextAware
    {
        IApplicationContext ApplicationContext { set; }
    }
}

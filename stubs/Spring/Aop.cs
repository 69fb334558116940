// Stand-in for Spring.NET's auto-proxy creator: wraps the named objects in Castle DynamicProxy
// interface proxies whose base class is MarshalByRefObject (so remoting can export them) and runs
// the named AopAlliance interceptors, in the given order, around every interface call.
using System;
using System.Linq;
using System.Reflection;
using AopAlliance.Intercept;
using Castle.DynamicProxy;
using Spring.Context;
using Spring.Objects.Factory.Config;

namespace Spring.Aop.Framework.AutoProxy
{
    public class ObjectNameAutoProxyCreator : IObjectPostProcessor
    {
        private static readonly ProxyGenerator generator = new ProxyGenerator();

        /// <summary>Comma-separated names of the objects to wrap.</summary>
        public string ObjectNames { get; set; }

        /// <summary>Comma-separated names of the interceptor objects, outermost first.</summary>
        public string InterceptorNames { get; set; }

        public object PostProcess(object instance, string name, IApplicationContext context)
        {
            // Names match here only as exact, whole entries; Spring.NET's
            // ObjectNameAutoProxyCreator also accepts names with '*' wildcards, such as
            // '*Service'.
            if (!Split(ObjectNames).Contains(name))
                return instance;
            Type[] interfaces = instance.GetType().GetInterfaces().Where(i => i.IsPublic).ToArray();
            var options = new ProxyGenerationOptions { BaseTypeForInterfaceProxy = typeof(MarshalByRefObject) };
            IInterceptor[] interceptors = Split(InterceptorNames)
                .Select(n => (IInterceptor)new Adapter(() => (IMethodInterceptor)context.GetObject(n)))
                .ToArray();
            return generator.CreateInterfaceProxyWithTarget(interfaces[0], interfaces.Skip(1).ToArray(), instance, options, interceptors);
        }

        private static string[] Split(string names)
        {
            return (names ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        private class Adapter : IInterceptor
        {
            private readonly Func<IMethodInterceptor> interceptor;

            public Adapter(Func<IMethodInterceptor> interceptor)
            {
                this.interceptor = interceptor;
            }

            public void Intercept(IInvocation invocation)
            {
                invocation.ReturnValue = interceptor().Invoke(new Invocation(invocation));
            }
        }

        private class Invocation : IMethodInvocation
        {
            private readonly IInvocation invocation;

            public Invocation(IInvocation invocation)
            {
                this.invocation = invocation;
            }

            public MethodInfo Method
            {
                get { return invocation.MethodInvocationTarget; }
            }

            public object[] Arguments
            {
                get { return invocation.Arguments; }
            }

            public object This
            {
                get { return invocation.InvocationTarget; }
            }

            public object Proceed()
            {
                invocation.Proceed();
                return invocation.ReturnValue;
            }
        }
    }
}

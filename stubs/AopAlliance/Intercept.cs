// Stand-in for AopAlliance.Intercept (as shipped with Spring.NET): the two interfaces the server's
// interceptors are written against. Spring.Aop.Framework.AutoProxy adapts them to Castle DynamicProxy.
using System.Reflection;

namespace AopAlliance.Intercept
{
    public interface IMethodInvocation
    {
        /// <summary>The target class's method, so that its attributes are found.</summary>
        MethodInfo Method { get; }
        object[] Arguments { get; }
        object This { get; }
        object Proceed();
    }

    public interface IMethodInterceptor
    {
        object Invoke(IMethodInvocation invocation);
    }
}

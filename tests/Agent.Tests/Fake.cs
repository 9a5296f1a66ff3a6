using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Agent.Tests
{
    /// <summary>
    /// Test double for an interface: members named in the table answer through it (a property by
    /// its getter's name, e.g. "get_Settings"); every other member gives its type's default.
    /// </summary>
    internal class Fake<T> : RealProxy
    {
        private readonly IDictionary<string, Func<object[], object>> members;

        private Fake(IDictionary<string, Func<object[], object>> members) : base(typeof(T))
        {
            this.members = members;
        }

        public static T Of(IDictionary<string, Func<object[], object>> members) => (T)new Fake<T>(members).GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            object result = members.TryGetValue(method.Name, out var member)
                ? member(call.Args)
                : (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}

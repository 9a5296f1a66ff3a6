// Stand-in for the NAct package (not served here). WrapActor<T> makes the object on an actor thread
// of its own and hands back a proxy for the interface T: every call is queued to that thread and run
// one at a time, in order. Task-returning calls give a task that ends when the actor's task ends;
// void calls return at once; other calls wait for their result.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;

namespace NAct
{
    public static class ActorWrapper
    {
        public static T WrapActor<T>(Func<T> creator) where T : class
        {
            var actor = new ActorThread();
            T target = actor.Call(creator);
            return (T)new ActorProxy(typeof(T), target, actor).GetTransparentProxy();
        }
    }

    /// <summary>
    /// One thread with one queue; it is also the thread's SynchronizationContext, so the
    /// continuations of the actor's own awaits come back to it.
    /// </summary>
    internal sealed class ActorThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;

        public ActorThread()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "NAct actor" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Call<object>(() => { d(state); return null; });

        public void Enqueue(Action action) => queue.Add(action);

        public TResult Call<TResult>(Func<TResult> func)
        {
            if (IsCurrent)
            {
                return func();
            }
            var done = new TaskCompletionSource<TResult>();
            queue.Add(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Trace.TraceError("Actor call failed: {0}", ex); }
            }
        }
    }

    internal sealed class ActorProxy : RealProxy
    {
        private static readonly MethodInfo runTyped = typeof(ActorProxy).GetMethod(nameof(RunTyped), BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly object target;
        private readonly ActorThread actor;

        public ActorProxy(Type type, object target, ActorThread actor) : base(type)
        {
            this.target = target;
            this.actor = actor;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var args = call.Args;
            Func<object> invoke = () =>
            {
                try { return method.Invoke(target, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            };
            try
            {
                object result;
                Type returnType = method.ReturnType;
                if (returnType == typeof(void))
                {
                    actor.Enqueue(() => invoke());
                    result = null;
                }
                else if (returnType == typeof(Task))
                {
                    result = RunTyped<object>(invoke, false);
                }
                else if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    result = runTyped.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(this, new object[] { invoke, true });
                }
                else
                {
                    result = actor.Call(invoke);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, call);
            }
        }

        /// <summary>
        /// Starts the call on the actor thread and completes with the task the target returns.
        /// </summary>
        private Task RunTyped<TResult>(Func<object> invoke, bool typed)
        {
            var done = new TaskCompletionSource<TResult>();
            actor.Enqueue(async () =>
            {
                try
                {
                    var task = (Task)invoke();
                    await task;
                    done.SetResult(typed ? ((Task<TResult>)task).Result : default(TResult));
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }
    }
}

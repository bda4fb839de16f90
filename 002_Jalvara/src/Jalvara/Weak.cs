/*
 * Delivers events to subscribers without keeping instance-method subscribers alive. AddHandler
 * wraps each handler: closures and static methods go into LambdaEventListener, which holds the
 * delegate strongly, and other instance methods go into a LambdaWeakEventListener that keeps only
 * a weak reference to the target plus the MethodInfo. DeliverEvent walks a snapshot of the list,
 * invokes each listener whose target is alive and drops the rest; Remove drops the listeners
 * matching a handler's Target and Method, along with dead ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    /// <summary>
    /// A strong wrapper whose target is the listener itself, so TryGetTarget always succeeds and
    /// the listener stays until Remove matches it.
    /// </summary>
    internal class LambdaEventListener<T> : IWeakEventListener<T>, IWeakTargetAccessor<T> where T : EventArgs
    {
        private readonly EventHandler<T> method;
        private readonly Delegate original;

        public LambdaEventListener(EventHandler<T> method, Delegate original)
        {
            this.method = method;
            this.original = original;
        }

        /// <summary>
        /// Compares against original rather than method, because method may be a wrapper lambda
        /// with a different Target and Method.
        /// </summary>
        public bool Match(object target, EventHandler<T> handler)
        {
            var match1 = handler.Target == original.Target;
            var match2 = handler.Method == original.Method;
            return match1 && match2;
        }

        public bool ReceiveWeakEvent(Type managerType, object sender, T e)
        {
            method(sender, e);
            return true;
        }

        public bool TryGetTarget(out IWeakEventListener<T>? item)
        {
            item = this;
            return true;
        }
    }

    internal abstract class LambdaWeakEventListenerBase<T> : IWeakEventListener<T>, IWeakTargetAccessor<T> where T : EventArgs
    {
        internal abstract void Invoke(Type managerType, object target, object sender, T e);

        internal abstract bool IsActive(out object? target);

        public abstract bool Match(object target, EventHandler<T> handler);

        /// <summary>
        /// Returns false without calling anything once the target has been collected; otherwise the
        /// target obtained from IsActive is passed on to Invoke.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, T e)
        {
            if (!IsActive(out var target))
            {
                return false;
            }
            Invoke(managerType, target!, sender, e);
            return true;
        }

        /// <summary>
        /// DeliverEvent and Remove rely on this returning false for a dead target, and use it to
        /// prune the listener.
        /// </summary>
        public bool TryGetTarget(out IWeakEventListener<T>? item)
        {
            item = null;
            if (IsActive(out var target))
            {
                item = this;
            }
            return item is not null;
        }
    }


    internal class LambdaWeakEventListener : LambdaWeakEventListenerBase<EventArgs>, IWeakTargetAccessor<EventArgs>
    {
        private readonly WeakReference<object?> target;
        private readonly MethodInfo method;

        /// <summary>
        /// Only the target is weak; the MethodInfo is held strongly and reused on every call.
        /// </summary>
        public LambdaWeakEventListener(EventHandler handler)
        {
            target = new WeakReference<object?>(handler.Target);
            method = handler.Method;
        }

        public override bool Match(object target, EventHandler<EventArgs> handler)
        {
            if (!this.target.TryGetTarget(out var t)) return false;
            return handler.Target == t && handler.Method == method;
        }

        /// <summary>
        /// A reflection call with boxed arguments; an exception from the handler arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        internal override void Invoke(Type managerType, object target, object sender, EventArgs e)
        {
            method.Invoke(target, new object[] { sender, e });
        }

        internal override bool IsActive(out object? target) => this.target.TryGetTarget(out target);
    }

    internal class LambdaWeakEventListener<T> : LambdaWeakEventListenerBase<T>, IWeakEventListener<T>, IWeakTargetAccessor<T> where T : EventArgs
    {
        private readonly WeakReference<object?> target;
        private readonly MethodInfo method;

        public LambdaWeakEventListener(EventHandler<T> handler)
        {
            target = new WeakReference<object?>(handler.Target);
            method = handler.Method;
        }

        public override bool Match(object target, EventHandler<T> handler)
        {
            if (!this.target.TryGetTarget(out var t)) return false;
            return handler.Target == t && handler.Method == method;
        }

        internal override void Invoke(Type managerType, object target, object sender, T e)
        {
            method.Invoke(target, new object[] { sender, e });
        }

        internal override bool IsActive(out object? target) => this.target.TryGetTarget(out target);
    }

    public class WeakEventManager : WeakEventManager<EventArgs>
    {
        /// <summary>
        /// The wrapper lambda adapts EventHandler to EventHandler&lt;EventArgs&gt;, and the
        /// original handler is kept for Match so Remove can still find it by Target and Method.
        /// </summary>
        public void AddHandler(EventHandler handler)
        {
            IWeakTargetAccessor<EventArgs> weakListener;
            // A closure object is referenced only by its delegate. A weak reference to it would be
            // collected almost at once and the handler would be lost, so closures are held
            // strongly, as are static methods, which have no target to hold weakly.
            if (IsLambda(handler) || handler.Method.IsStatic)
                weakListener = new LambdaEventListener<EventArgs>((o, e) => handler(o, e), handler);
            else
                weakListener = new LambdaWeakEventListener(handler);

            AddListener(weakListener);
        }
    }

    /// <summary>
    /// Allows the assignment of an event handler from a lambda while still allowing garbage collection of the event raiser.
    /// </summary>
    /// <typeparam name="T">The event args to listen for</typeparam>
    public class WeakEventManager<T> where T : EventArgs
    {
        private readonly List<IWeakTargetAccessor<T>> handlers = new();

        public void DeliverEvent(object sender, T args)
        {
            // Iterating over a copy lets entries be removed here, or by a listener during
            // delivery, without breaking the loop.
            foreach (var handler in handlers.ToArray())
            {
                if (handler.TryGetTarget(out var target))
                {
                    // GetType() passes the manager's runtime type, so the non-generic
                    // WeakEventManager reports itself and not its base.
                    target!.ReceiveWeakEvent(GetType(), sender, args);
                }
                else
                {
                    handlers.Remove(handler);
                }
            }
        }

        internal void AddListener(IWeakTargetAccessor<T> listener)
        {
            handlers.Add(listener);
        }

        /// <summary>
        /// True only when the declaring type is a compiler-generated, private nested type deriving
        /// directly from object with a closure-class name, and the method is internal.
        /// </summary>
        internal static bool IsLambda(Delegate handler)
        {
            var method = handler.Method;

            return method.DeclaringType!.HasCustomAttribute<CompilerGeneratedAttribute>() &&
                   method.DeclaringType!.BaseType == typeof(object) &&
                   method.DeclaringType!.IsNestedPrivate &&
                   method.DeclaringType!.Name.StartsWith("<>c__DisplayClass") &&
                   method.IsAssembly;
        }

        public void AddHandler(EventHandler<T> handler)
        {
            IWeakTargetAccessor<T> weakListener;
            if (IsLambda(handler) || handler.Method.IsStatic)
                weakListener = new LambdaEventListener<T>(handler, handler);
            else
                weakListener = new LambdaWeakEventListener<T>(handler);

            AddListener(weakListener);
        }

        public void Remove(EventHandler<T> handler)
        {
            foreach (var weakAccessor in handlers.ToArray())
            {
                if (weakAccessor.TryGetTarget(out var listener))
                {
                    // Every matching entry is removed, so a handler that was added twice goes in
                    // one call.
                    if (weakAccessor.Match(listener!, handler))
                        handlers.Remove(weakAccessor);
                }
                else
                {
                    handlers.Remove(weakAccessor);
                }
            }
        }
    }

}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>
    /// Passes messages between colleagues that do not know each other. A colleague registers a
    /// callback under a command key; NotifyColleagues calls every callback registered under that key
    /// whose parameter type accepts the value sent. A colleague object is held weakly, so a closed
    /// view or view model stops receiving once it is collected.
    /// </summary>
    public class Messenger
    {
        private readonly Dictionary<string, List<WeakAction>> actions = new Dictionary<string, List<WeakAction>>();
        private readonly object sync = new object();

        #region Register

        public void Register(string message, Action<string> callback)
        {
            Register(message, callback, typeof(string));
        }

        public void Register<T>(string message, Action<T> callback)
        {
            Register(message, callback, typeof(T));
        }

        private void Register(string message, Delegate callback, Type parameterType)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentException("The command key must not be empty.", nameof(message));
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            lock (sync)
            {
                if (!actions.TryGetValue(message, out List<WeakAction> list))
                {
                    list = new List<WeakAction>();
                    actions.Add(message, list);
                }
                list.Add(new WeakAction(callback, parameterType));
            }
        }

        #endregion

        #region Notify

        public void NotifyColleagues(string message)
        {
            NotifyColleagues(message, (object)null);
        }

        public void NotifyColleagues<T>(string message, T parameter)
        {
            NotifyColleagues(message, (object)parameter);
        }

        public void NotifyColleagues(string message, object parameter)
        {
            if (string.IsNullOrEmpty(message))
                throw new ArgumentException("The command key must not be empty.", nameof(message));

            List<WeakAction> targets;
            lock (sync)
            {
                if (!actions.TryGetValue(message, out List<WeakAction> list))
                    return;
                list.RemoveAll(a => !a.IsAlive);
                // A copy: a callback may register or notify again while this loop runs.
                targets = new List<WeakAction>(list);
            }

            foreach (WeakAction action in targets)
            {
                if (action.Accepts(parameter))
                    action.Invoke(parameter);
            }
        }

        #endregion

        /// <summary>
        /// A callback whose target object is held by a weak reference. Static methods, and lambdas
        /// whose captured variables live in a compiler-made closure object (which nothing else holds),
        /// are held strongly so that they are not lost.
        /// </summary>
        private sealed class WeakAction
        {
            private readonly Delegate strongCallback;
            private readonly WeakReference target;
            private readonly MethodInfo method;
            private readonly Type parameterType;

            public WeakAction(Delegate callback, Type parameterType)
            {
                this.parameterType = parameterType;
                object owner = callback.Target;
                if (owner == null || owner.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
                {
                    strongCallback = callback;
                }
                else
                {
                    target = new WeakReference(owner);
                    method = callback.Method;
                }
            }

            public bool IsAlive => strongCallback != null || target.IsAlive;

            public bool Accepts(object parameter)
            {
                if (parameter == null)
                    return true;
                return parameterType.IsInstanceOfType(parameter);
            }

            public void Invoke(object parameter)
            {
                if (parameter == null && parameterType.IsValueType)
                    parameter = Activator.CreateInstance(parameterType);

                try
                {
                    if (strongCallback != null)
                    {
                        strongCallback.DynamicInvoke(parameter);
                        return;
                    }

                    object owner = target.Target;
                    if (owner != null)
                        method.Invoke(owner, new[] { parameter });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    // The callback's own exception reaches the sender, not the reflection wrapper.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }
}

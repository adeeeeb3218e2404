using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Runs a view model's creation-time work (connecting, say) on a background worker. The work
    /// is the view model's own DoWork handler: its instance method taking (object,
    /// DoWorkEventArgs). A BackgroundWorker field of the view model is pointed at the running
    /// worker, so the handler's cancellation checks and the view model's CancelAsync reach it.
    /// </summary>
    public class BaseViewModelWrapper<T> where T : class
    {
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly T viewModel;
        private readonly BackgroundWorker worker;

        public BaseViewModelWrapper(T viewModel)
        {
            this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            MethodInfo work = FindWork(viewModel.GetType());
            if (work == null)
                throw new ArgumentException($"{viewModel.GetType().Name} has no DoWork handler to run.", nameof(viewModel));

            worker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            worker.DoWork += (DoWorkEventHandler)Delegate.CreateDelegate(typeof(DoWorkEventHandler), viewModel, work);
            worker.RunWorkerCompleted += (sender, e) => OnCreateCompleted?.Invoke(this.viewModel, e);
        }

        /// <summary>Raised on the creating thread when the work has finished or was cancelled.</summary>
        public event RunWorkerCompletedEventHandler OnCreateCompleted;

        /// <summary>Starts the work unless it is already running.</summary>
        public void OnCreateAsync(object argument = null)
        {
            if (worker.IsBusy)
                return;

            foreach (FieldInfo field in AllFields(viewModel.GetType()).Where(f => f.FieldType == typeof(BackgroundWorker)))
                field.SetValue(viewModel, worker);

            worker.RunWorkerAsync(argument);
        }

        private static MethodInfo FindWork(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethods(InstanceMembers | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.ReturnType == typeof(void) &&
                                         m.GetParameters().Select(p => p.ParameterType)
                                          .SequenceEqual(new[] { typeof(object), typeof(DoWorkEventArgs) }));
                if (method != null)
                    return method;
            }
            return null;
        }

        private static FieldInfo[] AllFields(Type type)
        {
            return Ancestry(type)
                .SelectMany(t => t.GetFields(InstanceMembers | BindingFlags.DeclaredOnly))
                .ToArray();
        }

        private static IEnumerable<Type> Ancestry(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                yield return t;
        }
    }
}

using System;

namespace BrireTo.SelmeVex.LDCommon.Mvvm
{
    /// <summary>
    /// A command that runs a delegate; CanExecute asks the optional predicate. The command
    /// parameter is not used.
    /// </summary>
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
            : base(execute == null ? null : new Action<object>(p => execute()),
                   canExecute == null ? null : new Predicate<object>(p => canExecute()))
        {
        }
    }
}

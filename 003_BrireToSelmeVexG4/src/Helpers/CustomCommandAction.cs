/*
 * Lets a WPF trigger run an ICommand: when the trigger fires, Invoke checks CanExecute and then
 * calls Execute. Command and CommandParameter are dependency properties, so both can be bound in
 * XAML.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace BrireTo.SelmeVex.G4.Helpers
{
    /// <summary>
    /// Custom Command Action to help transfer events from Trigger to a command object.
    /// Reference Link: https://www.codeproject.com/articles/508197/wpf-datagrid-remove-row-using-mvvm
    /// </summary>
    public sealed class CustomCommandAction : TriggerAction<DependencyObject>
    {
        /// <summary>
        /// With no metadata, both properties default to null.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(CustomCommandAction), null);
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(Object), typeof(CustomCommandAction), null);

        public ICommand Command
        {

            get { return (ICommand)GetValue(CommandProperty); }

            set { SetValue(CommandProperty, value); }

        }

        public Object CommandParameter
        {

            get { return (Object)GetValue(CommandParameterProperty); }

            set { this.SetValue(CommandParameterProperty, value); }

        }

        protected override void Invoke(Object parameter)

        {

            // Does nothing while the action is detached or no command is bound.
            if (AssociatedObject != null)

            {

                ICommand command = Command;

                if (command != null)

                {

                    // A non-null CommandParameter wins. Otherwise the trigger's own argument, such
                    // as the event args, is passed. In both cases a false CanExecute skips
                    // Execute.
                    if (CommandParameter != null)

                    {

                        if (command.CanExecute(CommandParameter))

                        {

                            command.Execute(CommandParameter);

                        }

                    }

                    else

                    {

                        if (command.CanExecute(parameter))

                        {

                            command.Execute(parameter);

                        }

                    }

                }

            }

        }
    }
}

/*
 * Provides a styled message box through the static Show method. Show builds a MsgBox window, adds
 * buttons and an icon, runs it modally on the UI thread and returns the result of the clicked
 * button. A per-dialog "don't show again" flag is loaded from the registry once per process. The
 * flag is saved back when the user ticks the box, after which Show returns without displaying that
 * dialog. Closing is intercepted to run a short fade and shrink before the window really closes.
 */
using BrireTo.SelmeVex.LDCommon.Properties;
using BrireTo.SelmeVex.LDCommon.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.G4.Dialogs
{

    public partial class MsgBox : Window
    {
        /// <summary>
        /// Keys for dialogs that offer a "don't show again" box. ShowAlways means no box and no
        /// registry entry, and every other name is used as the registry value name.
        /// </summary>
        public enum DontShowList
        {
            ShowAlways,
            SaveHvm2File
        }

        public enum AnimateStyle
        {
            SlideDown = 1,
            FadeIn = 2,
            ZoomIn = 3
        }


        /// <summary>
        /// Holds a hidden flag for every key except ShowAlways. Indexing it with ShowAlways would
        /// find no entry, so Show checks for that key first.
        /// </summary>
        private static Dictionary<DontShowList, bool> HideDialogDict;

        static MsgBox()
        {
            HideDialogDict = new Dictionary<DontShowList, bool>();

            foreach (DontShowList dontShowKey in Enum.GetValues(typeof(DontShowList)))
            {
                if(dontShowKey != DontShowList.ShowAlways)
                {
                    bool isHidden = RegistryAccess.Get("HideDialogs", dontShowKey.ToString(), false);
                    HideDialogDict.Add(dontShowKey, isHidden);
                }
            }
        }

        /// <summary>
        /// This stays OK unless a button click replaces it, so a window closed any other way
        /// reports OK.
        /// </summary>
        private MessageBoxResult result = MessageBoxResult.OK;

        public MsgBox()
        {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Defaults to 0.9, the same value the closing animation drives it to.
        /// </summary>
        public static DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(MsgBox), new PropertyMetadata((Object)0.9));
        public double Scale
        {
            get
            {
                return (double)GetValue(ScaleProperty);
            }
            set
            {
                SetValue(ScaleProperty, value);
            }
        }


        static public MessageBoxResult Show(string message,
           string title = "",
           MessageBoxButton buttons = MessageBoxButton.OK,
           MessageBoxImage icon = MessageBoxImage.None,
           MessageBoxResult result = MessageBoxResult.None,
           WindowStyle style = WindowStyle.None,
           DontShowList dontShow = DontShowList.ShowAlways)
        {

            // The result parameter serves both as the requested default button and as the returned
            // value. It is overwritten only when the dialog actually shows, so a hidden dialog or
            // a swallowed exception returns the value passed in, e.g. None by default.
            Action action = delegate
            {
                try
                {
                    var msgBox = new MsgBox();
                    if (style != WindowStyle.None)
                    {
                        msgBox.WindowStyle = style;
                    }
                    if(Application.Current.MainWindow.IsInitialized)
                    {
                        msgBox.Owner = Application.Current.MainWindow;
                    }
                    // The window is its own DataContext, so bindings in its XAML resolve against
                    // the MsgBox itself.
                    msgBox.DataContext = msgBox;

                    msgBox.Message.Text = message;
                    msgBox.Title2.Content = title;
                    msgBox.SetButtons(buttons, result);
                    msgBox.SetIcon(icon);


                    Application.Current.MainWindow.Cursor = Cursors.Arrow;

                    if(dontShow != DontShowList.ShowAlways)
                    {
                        if (!HideDialogDict[dontShow])
                        {
                            msgBox.cbDontShowAgain.Visibility = Visibility.Visible;
                            msgBox.ShowDialog();
                            result = msgBox.result;
                            if (msgBox.cbDontShowAgain != null)
                            {
                                if (msgBox.cbDontShowAgain.IsChecked.Value)
                                {
                                    // Once the user opts out, the dictionary entry skips the
                                    // dialog for the rest of this process. The registry write
                                    // keeps it hidden in later runs, which read the flag in the
                                    // static constructor.
                                    RegistryAccess.Set<bool>("HideDialogs", dontShow.ToString(), true);
                                    HideDialogDict[dontShow] = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        msgBox.ShowDialog();
                        result = msgBox.result;
                    }
                }
                catch (Exception) { }
            };

            // Off the UI thread, Dispatcher.Invoke runs the action on that thread and blocks until
            // the dialog closes, so result is set before the return below.
            if (Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(action);
                }
                catch { }
            }
            else
            {
                action.Invoke();
            }


            return result;
        }

        /// <summary>
        /// Chooses the buttons and which one is the default for Enter; a None default becomes OK or
        /// Yes. A default that matches none of the buttons, e.g. Cancel with YesNo, leaves no
        /// default button. The cancel-flagged button is the one Esc clicks.
        /// </summary>
        void SetButtons(MessageBoxButton buttons, MessageBoxResult defaultResult)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    // Because this one button is also the cancel button, Enter and Esc both return
                    // OK.
                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_OKAY, MessageBoxResult.OK, isDefault: true, isCancel: true); //set both default and cancel
                    break;

                case MessageBoxButton.OKCancel:
                    if (defaultResult == MessageBoxResult.None)
                    {
                        defaultResult = MessageBoxResult.OK;
                    }

                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_OKAY, MessageBoxResult.OK, isDefault: defaultResult == MessageBoxResult.OK);
                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANCEL, MessageBoxResult.Cancel, isDefault: defaultResult == MessageBoxResult.Cancel, isCancel: true); //cancelled with esc key
                    break;

                case MessageBoxButton.YesNo:
                    if (defaultResult == MessageBoxResult.None)
                    {
                        defaultResult = MessageBoxResult.Yes;
                    }

                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_YES, MessageBoxResult.Yes, isDefault: defaultResult == MessageBoxResult.Yes);
                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_NO, MessageBoxResult.No, isDefault: defaultResult == MessageBoxResult.No, isCancel: true); //cancelled with esc key
                    break;

                case MessageBoxButton.YesNoCancel:
                    if (defaultResult == MessageBoxResult.None)
                    {
                        defaultResult = MessageBoxResult.Yes;
                    }

                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_YES, MessageBoxResult.Yes, isDefault: defaultResult == MessageBoxResult.Yes);
                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_NO, MessageBoxResult.No, isDefault: defaultResult == MessageBoxResult.No);
                    this.AddButton(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANCEL, MessageBoxResult.Cancel, isDefault: defaultResult == MessageBoxResult.Cancel, isCancel: true); //cancelled with esc key
                    break;
            }
        }

        /// <summary>
        /// The first close is cancelled and replaced by a 250 ms ease-in of Opacity to 0 and Scale
        /// to 0.9. When the opacity animation completes, Close runs again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Detaching the handler first lets the second Close, from the animation's Completed
            // handler, go through instead of being cancelled and animating again.
            this.Closing -= Window_Closing;

            e.Cancel = true;

            var animation = new DoubleAnimation(0,
                new Duration(TimeSpan.FromMilliseconds(250)));

            animation.EasingFunction = new ExponentialEase()
            {
                EasingMode = EasingMode.EaseIn
            };

            animation.Completed += (s, _) => Close();

            this.BeginAnimation(Window.OpacityProperty, animation);

            animation = new DoubleAnimation(0.9, new Duration(TimeSpan.FromMilliseconds(250)));
            animation.EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseIn };

            this.BeginAnimation(ScaleProperty, animation);
        }

        /// <summary>
        /// Hand shows the error icon with the warning colours. None shows no icon, and every other
        /// listed image uses the notify colours with its system icon. A value not listed changes
        /// nothing.
        /// </summary>
        private void SetIcon(MessageBoxImage icon)
        {
            Icon ic = null;
            switch (icon)
            {
                case MessageBoxImage.None:
                    MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                    MsgBoxLowerPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                    break;
                case MessageBoxImage.Hand:
                    ic = SystemIcons.Error;
                    MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogWarningPrimaryColor");
                    MsgBoxLowerPanel.Background = (SolidColorBrush)this.FindResource("DialogWarningSecondaryColor");
                    break;
                case MessageBoxImage.Question:
                    ic = SystemIcons.Question;
                    MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                    MsgBoxLowerPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                    break;
                case MessageBoxImage.Exclamation:
                    ic = SystemIcons.Exclamation;
                    MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                    MsgBoxLowerPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                    break;
                case MessageBoxImage.Asterisk:
                    ic = SystemIcons.Information;
                    MsgBoxMainPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifyPrimaryColor");
                    MsgBoxLowerPanel.Background = (SolidColorBrush)this.FindResource("DialogNotifySecondaryColor");
                    break;

            }

            // None, and any value not listed, has no icon, so Icon2 keeps whatever source it
            // already had.
            if (ic == null)
                return;
            // The System.Drawing icon is converted to a WPF BitmapSource through a GDI bitmap
            // handle.
            Icon2.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                ic.ToBitmap().GetHbitmap(),
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());

        }

        /// <summary>
        /// Each call appends one button to the Buttons panel, so the buttons appear in call order.
        /// </summary>
        private void AddButton(string text, MessageBoxResult retValue, bool isDefault = false, bool isCancel = false)
        {
            var btn = new Button()
            {
                Content = text,
                IsDefault = isDefault,
                IsCancel = isCancel
            };

            btn.Click += delegate (object sender, RoutedEventArgs e)
            {
                // The result is stored before Close, since Close starts the fade and Show reads
                // result only after ShowDialog returns.
                this.result = retValue;
                Close();
                // Owner is null when the main window was not initialized at show time.
                this.Owner?.Activate();
            };

            Buttons.Children.Add(btn);
        }
    }
}

/*
 * Shows a prompt whose text and visibility can be changed from any thread. Each setter stores the
 * value in its field at once and queues the matching UI change through RunOnUIThread. IsAlive
 * opens the prompt and restarts one shared DispatcherTimer whose first tick closes it. Repeated
 * calls therefore extend the time rather than stack timers.
 */
using System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace ClassLibraryUniversal
{
    /// <summary>
    /// A prompt shown at the bottom of the page: sPrompt is its text, IsOpen shows or hides it,
    /// IsAlive(time) shows it and hides it after that time; a tap hides it.  May be used from any thread.
    /// </summary>
    public sealed partial class UCFeedbackPrompt : UserControl
    {
        private string _sPrompt = string.Empty;
        private bool _bIsOpen = false;
        /// <summary>
        /// Created by the first IsAlive call, inside the UI-thread callback, and reused after that.
        /// A DispatcherTimer ticks on the thread it was created on.
        /// </summary>
        private DispatcherTimer dtHide = null;

        public UCFeedbackPrompt()
        {
            this.InitializeComponent();
        }

        public string sPrompt
        {
            get
            {
                return _sPrompt;
            }
            set
            {
                _sPrompt = value;
                RunOnUIThread(() => tbPrompt.Text = value);
            }
        }

        public bool IsOpen
        {
            get
            {
                return _bIsOpen;
            }
            set
            {
                _bIsOpen = value;
                RunOnUIThread(() => Visibility = (value ? Visibility.Visible : Visibility.Collapsed));
            }
        }

        public void IsAlive(TimeSpan tsAlive)
        {
            IsOpen = true;
            RunOnUIThread(() =>
            {
                if (dtHide == null)
                {
                    dtHide = new DispatcherTimer();
                    dtHide.Tick += (sender, e) =>
                    {
                        // Stopping here makes each IsAlive call fire the timer once.
                        dtHide.Stop();
                        IsOpen = false;
                    };
                }
                // Stop before Start resets the countdown. For example, IsAlive(5 s) followed one
                // second later by IsAlive(2 s) hides the prompt 2 s after the second call.
                dtHide.Stop();
                dtHide.Interval = tsAlive;
                dtHide.Start();
            });
        }

        private void RunOnUIThread(DispatchedHandler dispatchedHandler)
        {
            if (Dispatcher.HasThreadAccess)
            {
                dispatchedHandler();
            }
            else
            {
                // Not awaited, so off the UI thread the change happens later, while the getters
                // already return the new value.
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, dispatchedHandler);
            }
        }

        private void UserControl_Tapped(object sender, TappedRoutedEventArgs e)
        {
            IsOpen = false;
        }
    }
}

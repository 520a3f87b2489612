/*
 * A XAML user control plays a GIF StorageFile into the img element through
 * GIFUtility.PlayGIFAsync. Setting sfGIF starts playback straight away. Each playback gets its own
 * boolClass flag. That flag is set true when a new file is assigned or when the control unloads.
 */
using PCLMellavan;
using System.ComponentModel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ClassLibraryUniversal
{
    public sealed partial class UserControlGIFPlayer : UserControl
    {
        private boolClass bDisposed = new boolClass(false);
        StorageFile _sfGIF = null;

        [EditorBrowsable(EditorBrowsableState.Always)]
        public StorageFile sfGIF
        {
            set
            {
                _sfGIF = value;
                Play();
            }
            get
            {
                return _sfGIF;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Always)]
        public string sFoo
        {
            get; set;
        }

        /// <summary>
        /// Read from GIFUtility's static member, so it is shared by all instances of this control
        /// and not tied to this one.
        /// </summary>
        public string sError
        {
            get
            {
                return GIFUtility.sPlayGIFError;
            }
        }

        private void Play()
        {
            // Marks the previous playback's flag before a fresh flag is made, so the earlier call
            // keeps a flag that now reads true. A null file leaves no playback running.
            bDisposed.bValue = true;
            if (_sfGIF != null)
            {
                bDisposed = new boolClass(false);
                GIFUtility.PlayGIFAsync(_sfGIF, img, bDisposed,  true);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            bDisposed.bValue = true;
        }

        public UserControlGIFPlayer()
        {
            this.InitializeComponent();
        }
    }
}

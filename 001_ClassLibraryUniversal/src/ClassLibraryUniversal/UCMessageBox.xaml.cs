using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace ClassLibraryUniversal
{
    /// <summary>
    /// A message laid over the panel it is added to (Utility.ShowMessage); a tap hides it.
    /// </summary>
    public sealed partial class UCMessageBox : UserControl
    {
        public UCMessageBox()
        {
            this.InitializeComponent();
        }

        public void SetMessage(string sMessage)
        {
            tbMessage.Text = sMessage;
        }

        private void UserControl_Tapped(object sender, TappedRoutedEventArgs e)
        {
            Panel pParent = this.Parent as Panel;
            if (pParent != null)
            {
                pParent.Children.Remove(this);
            }
        }
    }
}

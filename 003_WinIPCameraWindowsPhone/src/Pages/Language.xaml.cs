/*
 * Lists the phone's own language and each language that XRUtils.GetLanguages finds.
 * listLanguageCodes is kept in step with the list view, so an index in one picks the code in the
 * other. A new choice is saved and App.InitializeXRUtils is called.
 */
using ClassLibraryUniversal;
using PCLMellavan;
using System.Collections.Generic;
using System.Globalization;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace WinIPCamera
{
    /// <summary>
    /// Chooses the language of the app among those its Strings resources hold
    /// </summary>
    public sealed partial class Language : Page
    {
        /// <summary>
        /// Index i holds the code of item i of lvLanguages. Index 0 is the empty code for the phone
        /// language, and the rest are CultureInfo.Name values.
        /// </summary>
        List<string> listLanguageCodes = new List<string>();

        public Language()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            tbTitle.Text = XRUtils.GetString("language");

            //empty: the language of the phone
            listLanguageCodes.Add(string.Empty);
            lvLanguages.Items.Add(XRUtils.GetString("phone_language"));
            foreach (CultureInfo ci in XRUtils.GetLanguages())
            {
                listLanguageCodes.Add(ci.Name);
                lvLanguages.Items.Add(ci.NativeName);
            }
            // IndexOf returns -1 when the saved code is not listed, which leaves nothing selected.
            // Setting the index raises SelectionChanged, which returns at once because the code is
            // already saved.
            lvLanguages.SelectedIndex = listLanguageCodes.IndexOf(Utility.GetOrSetDefaultSettingValue<string>(PCLUtility.sLanguageCodeKey, string.Empty));
        }

        private void lvLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvLanguages.SelectedIndex < 0)
                return;

            string sLanguageCode = listLanguageCodes[lvLanguages.SelectedIndex];
            if (sLanguageCode == Utility.GetOrSetDefaultSettingValue<string>(PCLUtility.sLanguageCodeKey, string.Empty))
                return;
            Utility.SetSettingValue<string>(PCLUtility.sLanguageCodeKey, sLanguageCode);
            App.InitializeXRUtils();
            // Fetched again after the new code is saved and App.InitializeXRUtils has run.
            tbTitle.Text = XRUtils.GetString("language");
        }
    }
}

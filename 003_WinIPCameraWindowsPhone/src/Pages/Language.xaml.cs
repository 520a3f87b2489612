using ClassLibraryUniversal;
using PCLMellavan;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace WinIPCamera
{
    /// <summary>
    /// Chooses the language of the app among those its Strings resources hold
    /// </summary>
    public sealed partial class Language : Page
    {
        List<string> listLanguageCodes = new List<string>();

        public Language()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The languages of the Strings resources of the app and of ClassLibraryUniversal: English (the neutral resources) and each Strings.xx.resx
        /// </summary>
        internal static List<CultureInfo> GetLanguages()
        {
            List<CultureInfo> listLanguages = new List<CultureInfo>() { new CultureInfo("en") };
            foreach (Type typeResourceOwner in new Type[] { typeof(App), typeof(Utility) })
            {
                Assembly assembly = typeResourceOwner.GetTypeInfo().Assembly;
                string sResourceName = assembly.GetManifestResourceNames().FirstOrDefault(s => s == "Strings.resources" || s.EndsWith(".Strings.resources"));
                if (sResourceName == null)
                    continue;
                ResourceManager resourceManager = new ResourceManager(sResourceName.Substring(0, sResourceName.Length - ".resources".Length), assembly);
                foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    if (ci.Equals(CultureInfo.InvariantCulture) || listLanguages.Contains(ci))
                        continue;
                    try
                    {
                        if (resourceManager.GetResourceSet(ci, true, false) != null)
                            listLanguages.Add(ci);
                    }
                    catch (Exception)
                    {
                        //no resources in this language
                    }
                }
            }
            return (listLanguages);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            tbTitle.Text = XRUtils.GetString("language");

            //empty: the language of the phone
            listLanguageCodes.Add(string.Empty);
            lvLanguages.Items.Add(XRUtils.GetString("phone_language"));
            foreach (CultureInfo ci in GetLanguages())
            {
                listLanguageCodes.Add(ci.Name);
                lvLanguages.Items.Add(ci.NativeName);
            }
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
            tbTitle.Text = XRUtils.GetString("language");
        }
    }
}

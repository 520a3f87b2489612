namespace ClassLibraryUniversal
{
    partial class UCRating : global::Windows.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.Grid girdRoot;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///ClassLibraryUniversal/UCRating.xaml"), global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            this.girdRoot = (global::Windows.UI.Xaml.Controls.Grid)(this.FindName("girdRoot"));
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    #line 14 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerEntered += this.TextBlock_PointerEntered;
                    #line default
                    #line 14 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerExited += this.TextBlock_PointerExited;
                    #line default
                    #line 14 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.TextBlock_Tapped;
                    #line default
                    break;
                case 2:
                    #line 15 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerEntered += this.TextBlock_PointerEntered;
                    #line default
                    #line 15 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerExited += this.TextBlock_PointerExited;
                    #line default
                    #line 15 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.TextBlock_Tapped;
                    #line default
                    break;
                case 3:
                    #line 16 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerEntered += this.TextBlock_PointerEntered;
                    #line default
                    #line 16 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerExited += this.TextBlock_PointerExited;
                    #line default
                    #line 16 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.TextBlock_Tapped;
                    #line default
                    break;
                case 4:
                    #line 17 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerEntered += this.TextBlock_PointerEntered;
                    #line default
                    #line 17 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerExited += this.TextBlock_PointerExited;
                    #line default
                    #line 17 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.TextBlock_Tapped;
                    #line default
                    break;
                case 5:
                    #line 18 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerEntered += this.TextBlock_PointerEntered;
                    #line default
                    #line 18 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).PointerExited += this.TextBlock_PointerExited;
                    #line default
                    #line 18 "UCRating.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.TextBlock_Tapped;
                    #line default
                    break;
            }
            this._contentLoaded = true;
        }
    }
}

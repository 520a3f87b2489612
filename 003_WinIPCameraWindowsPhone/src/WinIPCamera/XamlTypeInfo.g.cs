// The XAML-generated type information of the app (XamlTypeInfo.g.cs): App is the application's IXamlMetadataProvider, through which
// the runtime creates the pages that Frame.Navigate is given and the custom elements in markup (cl:UCFeedbackPrompt in Main.xaml).
// The members that markup sets on them (x:Name, Grid.RowSpan, VerticalAlignment, Background) are of their system base types.

namespace WinIPCamera
{
    public partial class App : global::Windows.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::WinIPCamera.WinIPCamera_XamlTypeInfo.XamlTypeInfoProvider _provider;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            if (_provider == null)
            {
                _provider = new global::WinIPCamera.WinIPCamera_XamlTypeInfo.XamlTypeInfoProvider();
            }
            return _provider.GetXamlTypeByType(type);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            if (_provider == null)
            {
                _provider = new global::WinIPCamera.WinIPCamera_XamlTypeInfo.XamlTypeInfoProvider();
            }
            return _provider.GetXamlTypeByName(fullName);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Windows.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Windows.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}

namespace WinIPCamera.WinIPCamera_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.Dictionary<string, global::Windows.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new global::System.Collections.Generic.Dictionary<string, global::Windows.UI.Xaml.Markup.IXamlType>();

        private string[] _typeNameTable =
        {
            "WinIPCamera.Main",
            "Windows.UI.Xaml.Controls.Page",
            "WinIPCamera.Users",
            "WinIPCamera.AccessLog",
            "WinIPCamera.Email",
            "WinIPCamera.Language",
            "ClassLibraryUniversal.UCFeedbackPrompt",
            "Windows.UI.Xaml.Controls.UserControl",
        };

        private global::System.Type[] _typeTable =
        {
            typeof(global::WinIPCamera.Main),
            typeof(global::Windows.UI.Xaml.Controls.Page),
            typeof(global::WinIPCamera.Users),
            typeof(global::WinIPCamera.AccessLog),
            typeof(global::WinIPCamera.Email),
            typeof(global::WinIPCamera.Language),
            typeof(global::ClassLibraryUniversal.UCFeedbackPrompt),
            typeof(global::Windows.UI.Xaml.Controls.UserControl),
        };

        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            int typeIndex = global::System.Array.IndexOf(_typeTable, type);
            return typeIndex == -1 ? null : GetXamlTypeByName(_typeNameTable[typeIndex]);
        }

        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            global::Windows.UI.Xaml.Markup.IXamlType xamlType;
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
            {
                return xamlType;
            }
            int typeIndex = global::System.Array.IndexOf(_typeNameTable, typeName);
            if (typeIndex != -1)
            {
                xamlType = CreateXamlType(typeIndex);
                _xamlTypeCacheByName.Add(typeName, xamlType);
            }
            return xamlType;
        }

        private object Activate_0_Main() { return new global::WinIPCamera.Main(); }
        private object Activate_2_Users() { return new global::WinIPCamera.Users(); }
        private object Activate_3_AccessLog() { return new global::WinIPCamera.AccessLog(); }
        private object Activate_4_Email() { return new global::WinIPCamera.Email(); }
        private object Activate_5_Language() { return new global::WinIPCamera.Language(); }
        private object Activate_6_UCFeedbackPrompt() { return new global::ClassLibraryUniversal.UCFeedbackPrompt(); }

        private global::Windows.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:   //  WinIPCamera.Main
                return new XamlUserType(typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.Page"), Activate_0_Main);
            case 2:   //  WinIPCamera.Users
                return new XamlUserType(typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.Page"), Activate_2_Users);
            case 3:   //  WinIPCamera.AccessLog
                return new XamlUserType(typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.Page"), Activate_3_AccessLog);
            case 4:   //  WinIPCamera.Email
                return new XamlUserType(typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.Page"), Activate_4_Email);
            case 5:   //  WinIPCamera.Language
                return new XamlUserType(typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.Page"), Activate_5_Language);
            case 6:   //  ClassLibraryUniversal.UCFeedbackPrompt
                return new XamlUserType(typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.UserControl"), Activate_6_UCFeedbackPrompt);
            default:  //  Windows.UI.Xaml.Controls.Page, Windows.UI.Xaml.Controls.UserControl
                return new XamlSystemBaseType(typeName, type);
            }
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class XamlSystemBaseType : global::Windows.UI.Xaml.Markup.IXamlType
    {
        string _fullName;
        global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName { get { return _fullName; } }

        public global::System.Type UnderlyingType { get { return _underlyingType; } }

        virtual public global::Windows.UI.Xaml.Markup.IXamlType BaseType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Windows.UI.Xaml.Markup.IXamlMember ContentProperty { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Windows.UI.Xaml.Markup.IXamlMember GetMember(string name) { throw new global::System.NotImplementedException(); }
        virtual public bool IsArray { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsCollection { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsConstructible { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsDictionary { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsMarkupExtension { get { throw new global::System.NotImplementedException(); } }
        virtual public bool IsBindable { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Windows.UI.Xaml.Markup.IXamlType ItemType { get { throw new global::System.NotImplementedException(); } }
        virtual public global::Windows.UI.Xaml.Markup.IXamlType KeyType { get { throw new global::System.NotImplementedException(); } }
        virtual public object ActivateInstance() { throw new global::System.NotImplementedException(); }
        virtual public void AddToMap(object instance, object key, object item) { throw new global::System.NotImplementedException(); }
        virtual public void AddToVector(object instance, object item) { throw new global::System.NotImplementedException(); }
        virtual public void RunInitializer() { throw new global::System.NotImplementedException(); }
        virtual public object CreateFromString(string input) { throw new global::System.NotImplementedException(); }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class XamlUserType : global::WinIPCamera.WinIPCamera_XamlTypeInfo.XamlSystemBaseType
    {
        global::Windows.UI.Xaml.Markup.IXamlType _baseType;
        global::System.Func<object> _activator;

        public XamlUserType(string fullName, global::System.Type fullType, global::Windows.UI.Xaml.Markup.IXamlType baseType, global::System.Func<object> activator)
            : base(fullName, fullType)
        {
            _baseType = baseType;
            _activator = activator;
        }

        override public global::Windows.UI.Xaml.Markup.IXamlType BaseType { get { return _baseType; } }
        override public global::Windows.UI.Xaml.Markup.IXamlMember ContentProperty { get { return null; } }
        // none of the members that markup sets is declared by the app's own types: the runtime finds them on the base type
        override public global::Windows.UI.Xaml.Markup.IXamlMember GetMember(string name) { return null; }
        override public bool IsArray { get { return false; } }
        override public bool IsCollection { get { return false; } }
        override public bool IsConstructible { get { return _activator != null; } }
        override public bool IsDictionary { get { return false; } }
        override public bool IsMarkupExtension { get { return false; } }
        override public bool IsBindable { get { return false; } }
        override public global::Windows.UI.Xaml.Markup.IXamlType ItemType { get { return null; } }
        override public global::Windows.UI.Xaml.Markup.IXamlType KeyType { get { return null; } }
        override public object ActivateInstance() { return _activator(); }
        override public void RunInitializer() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(UnderlyingType.TypeHandle); }
    }
}

using System.Windows;

// The default styles of CaptionButtons and IxranexTextBox are in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

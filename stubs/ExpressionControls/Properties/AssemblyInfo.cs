// Stand-in for the Blend SDK's Microsoft.Expression.Drawing assembly: maps the XAML namespace that
// callers use to Microsoft.Expression.Controls, and points WPF at Themes/Generic.xaml for Callout's
// default template.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Controls")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/expression/2010/drawing", "ed")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Windows;

namespace ImageEditLib
{
}

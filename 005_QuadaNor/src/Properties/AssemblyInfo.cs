using System.Reflection;
using System.Runtime.CompilerServices;

// The per-user settings live in a folder named after this version (user.config), and App's
// Settings.Upgrade() copies the previous version's values when the version changes, so raise
// AssemblyVersion with every release. App also reports it to analytics.
[assembly: AssemblyTitle("QuadaNor")]
[assembly: AssemblyProduct("QuadaNor")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// The tests point CommService's server fields at the content server stand-in.
[assembly: InternalsVisibleTo("QuadaNor.Tests")]

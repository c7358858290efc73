// Stand-in for WPF's PresentationFramework, for the tests under Mono only (Mono has no WPF).
// QuadaNorLib's analytics hits have constructors that take a Window; Json.NET reads every
// constructor of a class it stores or restores, so the type must resolve. Nothing creates one.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class Window
    {
    }
}

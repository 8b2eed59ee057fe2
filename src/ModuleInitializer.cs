using System.Runtime.CompilerServices;

namespace Diatom
{
    /// <summary>
    /// Runs when the plug-in's module loads, before any of its types is used.
    /// </summary>
    internal static class ModuleInitializer
    {
        /// <summary>
        /// Attaches the embedded-assembly resolver to AppDomain.AssemblyResolve.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Costura.AssemblyLoader.Attach(true);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks this attribute; the compiler recognises it by name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

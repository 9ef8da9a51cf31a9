/*
 * Exposes the entry assembly's name, or null when there is no entry assembly.
 */
using System.Reflection;

namespace EvriTia
{
    public static class Utilities
    {
        public static AssemblyName EntryAssemblyName
        {
            get { return Assembly.GetEntryAssembly()?.GetName(); }
        }
    }
}

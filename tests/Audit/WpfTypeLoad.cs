using System;
using System.Reflection;
using System.Reflection.Emit;

namespace BrireTo.Tests.Audit
{
    /// <summary>
    /// EF6 reads every type of the assembly that holds the entities (VelbeLix), and VelbeLix also
    /// compiles its WPF App template, whose base type Mono cannot load (Mono has no
    /// PresentationFramework). This answers that one assembly with an empty System.Windows.Application
    /// so the type list can be read; no test runs any WPF code.
    /// </summary>
    internal static class WpfTypeLoad
    {
        private static AssemblyBuilder _presentationFramework;

        public static void Enable()
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }
            lock (typeof(WpfTypeLoad))
            {
                if (_presentationFramework != null)
                {
                    return;
                }
                _presentationFramework = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
                ModuleBuilder module = _presentationFramework.DefineDynamicModule("PresentationFramework");
                module.DefineType("System.Windows.Application", TypeAttributes.Public | TypeAttributes.Class).CreateType();
                // G4's converters implement it (tests/G4); none of its members is called through it.
                module.DefineType("System.Windows.Data.IValueConverter", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract).CreateType();
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                    new AssemblyName(e.Name).Name == "PresentationFramework" ? _presentationFramework : null;
            }
        }
    }
}

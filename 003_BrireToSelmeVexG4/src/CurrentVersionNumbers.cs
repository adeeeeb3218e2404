using System;

using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Markup;

[assembly: ComVisibleAttribute(false)]
[assembly: CLSCompliant(true)]

[assembly: AssemblyTitle("G4")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("BrireTo")]
[assembly: AssemblyProduct("G4")]
[assembly: AssemblyCopyright("Copyright © 2014-2020")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: Guid("23a47b8d-ab05-4671-83cd-f683ce9067da")]
[assembly: AssemblyVersion("3.3.7058.17966")]
[assembly: AssemblyInformationalVersion("3.3.7.58")]
[assembly: AssemblyFileVersion("3.3.7.58")]
[assembly: NeutralResourcesLanguage("en-US", UltimateResourceFallbackLocation.MainAssembly)]
[assembly: XmlnsDefinition("http://schemas.brireto.com/dev", "BrireTo.SelmeVex.G4.Properties")]
[assembly: XmlnsDefinition("http://schemas.brireto.com/dev", "BrireTo.SelmeVex.G4.Properties.Resources")]
[assembly: XmlnsDefinition("http://schemas.brireto.com/dev", "BrireTo.SelmeVex.G4.Properties.Settings")]

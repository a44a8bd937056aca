using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

// Information about this assembly is defined by the following attributes.

[assembly: AssemblyTitle("PrintProfile")]
[assembly: AssemblyDescription("PDF Sign Printer Profile")]
[assembly: AssemblyCompany("Northwind Labs")]
[assembly: AssemblyProduct("PDFSign")]
[assembly: AssemblyCopyright("Copyright © 2012 Northwind Labs")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("1.0.1.0")]
[assembly: AssemblyFileVersion("1.0.1.0")]

//
// Make the assembly components visible for Component Object Model (COM) clients
//
[assembly: ComVisible(true)]
//
// The following GUID is for the ID of the typelib if this project is exposed to COM
//
[assembly: Guid ("d1ef042a-2e9a-40d8-9098-5af1c09bfade")]
//
// Make the assembly usable from partial trust
//
[assembly: AllowPartiallyTrustedCallers]

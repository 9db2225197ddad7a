using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("QuaviZa")]
[assembly: AssemblyProduct("QuaviZa")]
[assembly: AssemblyVersion("2.8.1.78")]
// The program's identity, which its licence file names.
[assembly: Guid("3f0c9a54-7d2e-4b61-9a8f-52c1e6d0b7a3")]

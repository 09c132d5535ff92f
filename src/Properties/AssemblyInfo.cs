using System.Reflection;
using System.Runtime.InteropServices;
using JalvaRia.Common.Localisation;

[assembly: AssemblyTitle("SyncDrive")]
[assembly: AssemblyDescription("Keeps a local drive in sync with the cloud vault")]
[assembly: AssemblyCompany("JalvaRia")]
[assembly: AssemblyProduct("SyncDrive")]
[assembly: AssemblyCopyright("Copyright © JalvaRia")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// The publisher entry of the string table (Properties/Resources.resx) that the strings come from.
[assembly: AssemblyPublisherRoot("JalvaRia")]

using System.Reflection;

// The dashboard shows the running assembly's version, which is the topological version.
[assembly: AssemblyVersion(DocuSignVaultApp.TopologicalVersion.VERSION_STRING)]
[assembly: AssemblyFileVersion(DocuSignVaultApp.TopologicalVersion.VERSION_STRING)]

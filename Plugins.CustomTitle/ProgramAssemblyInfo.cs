using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
#if RELEASE

[assembly: ExcludeFromCodeCoverage]
[assembly: System.Diagnostics.DebuggerNonUserCodeAttribute]

#endif

[assembly: InternalsVisibleTo(assemblyName: "Plugins.CustomTitle.Tests")]

using System;
using System.Reflection;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The informational version of the product.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.65+3a5dbcc304";

    /// <summary>
    /// The non-SemVer version deduced for this build, for the purposes of Assembly*Version attributes.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";

    /// <summary>
    /// The file version of this build.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.65.14941";

    /// <summary>
    /// Indicates whether this build has semver prerelease data or build metadata.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether this is a public release build as far as nbgv is concerned.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// Indicates what build configuration was used for this build (e.g. "Debug" or "Release").
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The commit ID for the source used to build this binary.
    /// </summary>
    internal const string GitCommitId = "3a5dbcc3046d3996eecb55e4770d1394bd736f37";

    /// <summary>
    /// The commit date for the source used to build this binary.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639167029360000000, System.DateTimeKind.Utc);

    /// <summary>
    /// The root namespace of everything in this project.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.Spark115FiscalRegister";

    /// <summary>
    /// The short name of this assembly (not including any .exe or .dll suffix).
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.Spark115FiscalRegister";

    /// <summary>
    /// The title of this assembly.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.Spark115FiscalRegister";
}

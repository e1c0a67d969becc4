#pragma warning disable 1591

using System;

/// <summary>
/// Provides access to the MSBuild project's properties.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.10.94.57001")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
internal static class ThisAssembly {
    
    /// <summary>
    /// Gets the value of the AssemblyInformationalVersion MSBuild property.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.156+aed81011d0";
    
    /// <summary>
    /// Gets the value of the Configuration MSBuild property.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    
    /// <summary>
    /// Gets the value of the AssemblyFileVersion MSBuild property.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.156.44760";
    
    /// <summary>
    /// Gets the value of the AssemblyName MSBuild property.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.DravoRia";
    
    /// <summary>
    /// Gets the value of the ProjectName MSBuild property.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.DravoRia";
    
    /// <summary>
    /// Gets the value of the Version MSBuild property.
    /// </summary>
    internal const string AssemblyVersion = "1.0.156.44760";
    
    /// <summary>
    /// Gets a value indicating whether this is a prerelease build, based on the value of the GitVersion_PreReleaseTag MSBuild property.
    /// </summary>
    internal const bool IsPrerelease = false;
    
    /// <summary>
    /// Gets a value indicating whether this is a public release, based on the GitVersion_BuildMetaData MSBuild property.
    /// </summary>
    internal const bool IsPublicRelease = true;
    
    /// <summary>
    /// Gets the git commit date.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639256555930000000, System.DateTimeKind.Utc);
    
    /// <summary>
    /// Gets the git commit author date.
    /// </summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639256555930000000, System.DateTimeKind.Utc);
    
    /// <summary>
    /// Gets the value of the GitCommitId MSBuild property.
    /// </summary>
    internal const string GitCommitId = "aed81011d00384ada48cf33cbda4860bd6509c5b";
    
    /// <summary>
    /// Gets the value of the RootNamespace MSBuild property.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.DravoRia";
}

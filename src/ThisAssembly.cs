#pragma warning disable
using System.Reflection;

/// <summary>
/// Produced by the Nerdbank.GitVersioning build task from the commit being built, so values change
/// with every build and manual edits are overwritten. Both commit dates are UTC tick counts.
/// AssemblyVersion keeps only major and minor, so anything binding to it sees one version across
/// builds, while the file and informational versions carry the per-commit parts.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly
{
	/// <summary>
	/// The full Git commit hash at the time of build.
	/// </summary>
	internal const string GitCommitId = "d2c549588e5bb86482b5c87e0b62302025ac8c3a";

	/// <summary>
	/// The date of the last git commit.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639196888710000000, global::System.DateTimeKind.Utc);

	/// <summary>
	/// The author date of the last git commit.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639196888710000000, global::System.DateTimeKind.Utc);

	/// <summary>
	/// Indicates whether the assembly is built from a commit in its public release history.
	/// </summary>
	internal const bool IsPublicRelease = false;

	/// <summary>
	/// Indicates whether the assembly is built from a commit in a version's prerelease history.
	/// </summary>
	internal const bool IsPrerelease = false;

	/// <summary>
	/// The root namespace of the project.
	/// </summary>
	internal const string RootNamespace = "BrinoRex.WelroTor.Engine";

	/// <summary>
	/// The MSBuild configuration used to build the assembly.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The simple name of the assembly.
	/// </summary>
	internal const string AssemblyName = "BrinoRex.WelroTor.Engine";

	/// <summary>
	/// The value of the Title property or, if not set, value of the AssemblyName.
	/// </summary>
	internal const string AssemblyTitle = "BrinoRex.WelroTor.Engine";

	/// <summary>
	/// The value of the AssemblyInformationalVersion after stamping and converting to a SemVer 2.0-compatible string.
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.6.3518+d2c549588e";

	/// <summary>
	/// The value of the AssemblyFileVersion after stamping, which must be within 64K because it does not widen to a quad.
	/// </summary>
	internal const string AssemblyFileVersion = "1.6.3518.53957";

	/// <summary>
	/// The value of the AssemblyVersion after stamping.
	/// </summary>
	internal const string AssemblyVersion = "1.6.0.0";
}

// Part of the stand-in for MAUI's platform part on a machine with no screen: the runtime's marker
// (honoured by name, not shipped in the BCL) that lets the run-time emitted picked-file type override
// MAUI's internal file reader. See PickedFile in HeadlessEssentials.cs.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName) => AssemblyName = assemblyName;

    public string AssemblyName { get; }
}

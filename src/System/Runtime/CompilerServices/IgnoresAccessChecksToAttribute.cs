namespace System.Runtime.CompilerServices;

// Lets the assembly access non-public members of the publicized referenced assemblies.
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    /// <summary>
    /// The runtime reads the name from the attribute metadata, so nothing needs storing.
    /// </summary>
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}

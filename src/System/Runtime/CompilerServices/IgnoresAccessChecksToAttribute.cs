/*
 * Declares the attribute and applies it for assembly_valheim, which lets this code reach that
 * assembly's non-public members.
 */
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("assembly_valheim")]

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}

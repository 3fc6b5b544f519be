/*
 * Declares the attribute the .NET runtime reads to let this assembly reach non-public members of
 * the named assembly.
 */
using System.Runtime.CompilerServices;

#pragma warning disable CS0436

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(
        System.AttributeTargets.Assembly,
        AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}

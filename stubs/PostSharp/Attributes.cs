// Stand-in for PostSharp: the marker attributes the plug-in applies ([PSerializable], [Log],
// [Required] of Contracts). Inert: no weaving, no logging, no null checks.
using System;

namespace PostSharp.Serialization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class PSerializableAttribute : Attribute
    {
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class LogAttribute : Attribute
    {
    }
}

namespace PostSharp.Patterns.Contracts
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class RequiredAttribute : Attribute
    {
    }
}

// Stand-in for PostSharp: namespaces the plug-in imports and takes nothing from. Each needs one
// public type to exist; these are placeholders, used by no code.

namespace PostSharp.Aspects.Advices
{
    public enum AdvicePlaceholder
    {
    }
}

namespace PostSharp.Extensibility
{
    public enum MulticastAttributes
    {
    }
}

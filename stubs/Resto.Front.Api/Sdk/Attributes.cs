// Stand-in for the host SDK: namespaces Resto.Front.Api.Attributes(.JetBrains), written from the plug-in's callers only.
using System;

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module a plug-in needs. The licence decision is the host's; the stand-in host makes none.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    /// <summary>The plug-in imports this namespace and uses nothing from it.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

// Stand-in for PostSharp (PostSharp.Aspects.Dependencies): aspect ordering attributes, inert.
using System;

namespace PostSharp.Aspects.Dependencies
{
    public enum AspectDependencyAction
    {
        Order
    }

    public enum AspectDependencyPosition
    {
        Before
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAspectRoleAttribute : Attribute
    {
        public ProvideAspectRoleAttribute(string role)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AspectRoleDependencyAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped here, whereas PostSharp uses them to order the woven aspects.
        /// </summary>
        public AspectRoleDependencyAttribute(AspectDependencyAction action, AspectDependencyPosition position, string role)
        {
        }
    }
}

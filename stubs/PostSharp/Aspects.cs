// Stand-in for PostSharp (PostSharp.Aspects): aspect base classes and their arguments, no weaving.
// Nothing calls OnEntry/OnExit/OnSetValue unless code does so itself.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void OnEntry(MethodExecutionArgs args)
        {
        }

        public virtual void OnExit(MethodExecutionArgs args)
        {
        }

        public virtual void OnException(MethodExecutionArgs args)
        {
        }
    }

    public enum FlowBehavior
    {
        Default,
        Return
    }

    public class MethodExecutionArgs
    {
        public MethodBase Method { get; set; }

        public object[] Arguments { get; set; }

        public object ReturnValue { get; set; }

        public Exception Exception { get; set; }

        public FlowBehavior FlowBehavior { get; set; }

        public object MethodExecutionTag { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public abstract class LocationInterceptionAspect : Attribute
    {
        public virtual void OnSetValue(LocationInterceptionArgs args)
        {
            args.ProceedSetValue();
        }
    }

    /// <summary>
    /// Set-side of an intercepted location: <see cref="ProceedSetValue"/> stores <see cref="Value"/>
    /// through the setter given by whoever builds the args.
    /// </summary>
    public class LocationInterceptionArgs
    {
        private readonly Func<object> _getter;
        private readonly Action<object> _setter;

        public LocationInterceptionArgs(object instance, object value, Func<object> getter, Action<object> setter)
        {
            Instance = instance;
            Value = value;
            _getter = getter;
            _setter = setter;
        }

        public object Instance { get; }

        public object Value { get; set; }

        public object GetCurrentValue() => _getter();

        public void ProceedSetValue() => _setter(Value);
    }
}

// Stand-in for PostSharp.Aspects, which NuGet does not serve here. There is no weaver: an aspect's
// OnEntry and OnExit run only when they are called, with the same args for one call.
using System;

namespace PostSharp.Aspects
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Class, AllowMultiple = true)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void OnEntry(MethodExecutionArgs args)
        {
        }

        public virtual void OnExit(MethodExecutionArgs args)
        {
        }
    }

    public class MethodExecutionArgs
    {
        // Handed from OnEntry to OnExit of the same call.
        public object MethodExecutionTag { get; set; }
    }
}

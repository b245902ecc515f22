using BrilaLix.Common;
using PostSharp.Aspects;
using System;
using System.Diagnostics;

namespace BrilaLix.hyperDroid.Common
{
    [Serializable]
    public class MethodLogAspect : OnMethodBoundaryAspect
    {
        private static ulong sMethodEntryExitIdentifier = 0;
        private string mMethodName;

        public override void OnEntry(MethodExecutionArgs args)
        {
            if (Logger.s_EnableMethodEntryExitLogging)
            {
                StackTrace stackTrace = new System.Diagnostics.StackTrace();
                MethodLogAspect.sMethodEntryExitIdentifier++;
                mMethodName = MethodLogAspect.sMethodEntryExitIdentifier + " " + stackTrace.ToString().Split(new char[] { '\n' })[1];
                Logger.MethodEntry(mMethodName);
            }

        }

        public override void OnExit(MethodExecutionArgs args)
        {
            if (Logger.s_EnableMethodEntryExitLogging)
            {
                // Reuses the text stored by OnEntry, so this matches the entry line only if
                // logging was on at entry.
                Logger.MethodExit(mMethodName);
            }
        }
    }
}

/*
 * Logs method entry and exit through PostSharp when Logger.s_EnableMethodEntryExitLogging is set.
 * OnEntry builds a tag from a shared counter and the caller's stack frame, and OnExit logs that
 * same tag, so each pair of entry and exit lines shares one id.
 */
using BrilaLix.Common;
using PostSharp.Aspects;
using System;
using System.Diagnostics;
using System.Threading;

namespace BrilaLix.hyperDroid.Common
{
    [Serializable]
    public class MethodLogAspect : OnMethodBoundaryAspect
    {
        /// <summary>
        /// Shared by every thread; Interlocked.Increment gives each entry a distinct id, starting
        /// at 1.
        /// </summary>
        private static long sMethodEntryExitIdentifier = 0;

        public override void OnEntry(MethodExecutionArgs args)
        {
            if (Logger.s_EnableMethodEntryExitLogging)
            {
                StackTrace stackTrace = new StackTrace();
                // Kept in this call's own args, so recursive and concurrent calls keep their text.
                args.MethodExecutionTag = Interlocked.Increment(ref MethodLogAspect.sMethodEntryExitIdentifier) + " " + stackTrace.ToString().Split(new char[] { '\n' })[1];
                Logger.MethodEntry((string)args.MethodExecutionTag);
            }

        }

        public override void OnExit(MethodExecutionArgs args)
        {
            // The flag is read again here, so turning it off between entry and exit drops the exit
            // line.
            if (Logger.s_EnableMethodEntryExitLogging)
            {
                Logger.MethodExit((string)args.MethodExecutionTag);
            }
        }
    }
}

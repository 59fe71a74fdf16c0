/*
 * Collects EventHandler callbacks in one shared stack and runs them when the current AppDomain
 * unloads or the process exits. The static constructor creates the lock before it builds the
 * single instance, and that instance's constructor subscribes SingletonDomainUnload to both
 * events. AddHandler and SingletonDomainUnload take the same lock, so a registration and a run of
 * the handlers never overlap.
 */
using System;
using System.Threading;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Collections;

namespace RuntimeSupport
{
    internal class ModuleUninitializer : Stack
    {
        [SecurityCritical]
        static ModuleUninitializer()
        {
            _lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.DomainUnload += handler;
            currentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            try
            {
#pragma warning disable 618
                RuntimeHelpers.PrepareConstrainedRegions();
#pragma warning restore 618 
                // The lockTaken flag tells the finally block whether the monitor was really
                // acquired, so Exit runs only when Enter succeeded.
                Monitor.Enter(ModuleUninitializer._lock, ref lockTaken);
                // The delegate is prepared when it is registered, before the unload path invokes
                // it.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer._lock);
                }
            }
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            try
            {
#pragma warning disable 618
                RuntimeHelpers.PrepareConstrainedRegions();
#pragma warning restore 618 
                Monitor.Enter(ModuleUninitializer._lock, ref lockTaken);
                // Enumerating a Stack yields the newest handler first, so handlers run in reverse
                // order of registration, and none are popped from the stack.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer._lock);
                }
            }
        }

        internal static ModuleUninitializer _ModuleUninitializer;
        private static Object _lock;
    }
}

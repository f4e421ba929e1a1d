/*
 * Tracks which run, identified by a Guid, is executing and whether an abort has been asked for it,
 * and signals a shared AutoResetEvent so that waiting code wakes when an abort happens. A caller
 * marks a run as executing with setExecutingGuid, doAbort or forceAbort marks it as aborting, and
 * workers poll abortRequested or wait on the event obtained through getAbortEvent or
 * getAbortEventHandle. ParallelAbortHandler and TimedAbortHandler attach themselves to a parent
 * handler, which signals their events when it aborts, and they answer abortRequested by asking the
 * parent. All state changes happen under a lock on the handler instance.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Agilent.EE.SolutionAdvisor.Interfaces;

namespace Agilent.Physics
{
    public class AbortHandler : IPhysicsAbortHandler
    {
        /// <summary>
        /// The run currently executing; Guid.Empty when nothing is running.
        /// </summary>
        protected Guid runningGuid;
        /// <summary>
        /// The run an abort was requested for; it stays set after the run changes and is cleared
        /// only when runningGuid is set back to Empty.
        /// </summary>
        protected Guid abortingGuid;
        /// <summary>
        /// Signalled on abort so waiters wake; it is reset to unsignalled whenever a caller takes
        /// it while no abort is pending.
        /// </summary>
        protected AutoResetEvent m_cancelEvent;
        protected bool m_eventInUse;
        /// <summary>
        /// Number of outstanding getAbortEvent or getAbortEventHandle calls not yet released;
        /// m_eventInUse is true while this is above zero.
        /// </summary>
        private int m_InUseCount;
        /// <summary>
        /// Child handlers whose events are set whenever this handler aborts; entries that are not
        /// AbortHandler instances are skipped when signalling.
        /// </summary>
        private List<IPhysicsAbortHandler> m_ParallelHandlers;

        public AbortHandler()
        {
            runningGuid = Guid.Empty;
            abortingGuid = Guid.Empty;
            m_cancelEvent = new AutoResetEvent(false);
            m_eventInUse = false;
            m_InUseCount = 0;
            m_ParallelHandlers = new List<IPhysicsAbortHandler>();
        }

        /// <summary>
        /// Returns true only if whoToAbort matches the non-empty running Guid; a request for any
        /// other run is ignored and returns false.
        /// </summary>
        public bool doAbort(Guid whoToAbort)
        {
            bool rc = false;
            lock (this)
            {
                if (runningGuid != Guid.Empty && whoToAbort == runningGuid)
                {
                    abortingGuid = whoToAbort;
                    rc = true;
                    if (m_eventInUse)
                    {
                        // Children are signalled below even when their own event is not marked in
                        // use.
                        m_cancelEvent.Set();
                    }
                    foreach (IPhysicsAbortHandler parallelHandler in m_ParallelHandlers)
                    {
                        AbortHandler parallelAbortHandler = parallelHandler as AbortHandler;
                        if (parallelAbortHandler != null)
                        {
                            parallelAbortHandler.m_cancelEvent.Set();
                        }
                    }
                }
            }
            return rc;
        }

        /// <summary>
        /// Monitor locks are re-entrant, so calling doAbort while already holding this lock does
        /// not block.
        /// </summary>
        public void forceAbort()
        {
            lock (this)
            {
                if (runningGuid != Guid.Empty)
                {
                    doAbort(runningGuid);
                }
            }
        }

        /// <summary>
        /// Returns true when the new run was already marked for abort. For example, after
        /// doAbort(G) and then setExecutingGuid(H), calling setExecutingGuid(G) again finds
        /// abortingGuid equal to G and signals the events at once.
        /// </summary>
        public bool setExecutingGuid(Guid whoIsExecuting)
        {
            bool rc = false;
            lock (this)
            {
                runningGuid = whoIsExecuting;
                // If this is changing back to Empty, we also want to set the Aborting Guid.
                if (whoIsExecuting == Guid.Empty)
                {
                    abortingGuid = Guid.Empty;
                }
                if (abortingGuid == runningGuid && runningGuid != Guid.Empty)
                {
                    rc = true;
                    if (m_eventInUse)
                    {
                        m_cancelEvent.Set();
                    }
                    foreach (IPhysicsAbortHandler parallelHandler in m_ParallelHandlers)
                    {
                        AbortHandler parallelAbortHandler = parallelHandler as AbortHandler;
                        if (parallelAbortHandler != null)
                        {
                            parallelAbortHandler.m_cancelEvent.Set();
                        }
                    }
                }
            }
            return rc;
        }

        /// <summary>
        /// When no abort was requested for the current run, abortingGuid differs from runningGuid
        /// and this returns false.
        /// </summary>
        public virtual bool abortRequested()
        {
            bool rc = false;
            lock (this)
            {
                if (abortingGuid == runningGuid)
                {
                    rc = true;
                }
            }
            return rc;
        }

        /// <summary>
        /// The event is set or reset to match the current abort state before it is handed out, so a
        /// waiter sees an abort that happened before the call. Each call must be paired with
        /// releaseAbortEvent.
        /// </summary>
        public AutoResetEvent getAbortEvent(ref bool abortState)
        {
            lock (this)
            {
                // abortRequested is virtual, so derived handlers report their parent's state or
                // their timeout here.
                abortState = abortRequested();
                if (abortState)
                {
                    m_cancelEvent.Set();
                }
                else
                {
                    m_cancelEvent.Reset();
                }
                m_eventInUse = true;
                m_InUseCount++;
            }
            return m_cancelEvent;
        }

        /// <summary>
        /// With two outstanding getAbortEvent calls the count goes 2 to 1 and the event stays in
        /// use; the second release brings it to 0 and clears m_eventInUse.
        /// </summary>
        public void releaseAbortEvent()
        {
            lock (this)
            {
                m_InUseCount--;
                if (m_InUseCount == 0)
                {
                    m_eventInUse = false;
                }
            }
        }

        /// <summary>
        /// Returns the raw native handle of the event for callers that need an IntPtr; each call
        /// must be paired with releaseAbortEventHandle.
        /// </summary>
        public IntPtr getAbortEventHandle(ref bool abortState)
        {
            IntPtr abortHandle;
            lock (this)
            {
                bool addedRef = true;
                abortState = abortRequested();
                if (abortState)
                {
                    m_cancelEvent.Set();
                }
                else
                {
                    m_cancelEvent.Reset();
                }
                // Raises the SafeWaitHandle reference count so the native handle stays valid while
                // the raw pointer is held outside the SafeHandle.
                m_cancelEvent.SafeWaitHandle.DangerousAddRef(ref addedRef);
                abortHandle = m_cancelEvent.SafeWaitHandle.DangerousGetHandle();
                m_eventInUse = true;
                m_InUseCount++;
            }
            return abortHandle;
        }

        public void releaseAbortEventHandle()
        {
            lock (this)
            {
                m_InUseCount--;
                if (m_InUseCount == 0)
                {
                    m_eventInUse = false;
                }
                // Balances the DangerousAddRef taken in getAbortEventHandle.
                m_cancelEvent.SafeWaitHandle.DangerousRelease();
            }
        }

        public Guid CurrentRunningGuid
        {
            get { return this.runningGuid; }
        }

        internal void AddParallelHandler(IPhysicsAbortHandler newHandler)
        {
            lock (this)
            {
                m_ParallelHandlers.Add(newHandler);
            }
        }

        /// <summary>
        /// Removing a handler that is not in the list does nothing.
        /// </summary>
        internal void RemoveParallelHandler(IPhysicsAbortHandler oldHandler)
        {
            lock (this)
            {
                if (m_ParallelHandlers.Contains(oldHandler))
                {
                    m_ParallelHandlers.Remove(oldHandler);
                }
            }
        }
    }

    /// <summary>
    /// Child handler that shares the parent's abort state but has its own event, which the parent
    /// sets when it aborts; Dispose detaches it from the parent.
    /// </summary>
    public class ParallelAbortHandler : AbortHandler, IDisposable
    {
        private AbortHandler m_ParentAbortHandler;

        public ParallelAbortHandler(AbortHandler parentIn)
        {
            m_ParentAbortHandler = parentIn;
            // Starts with the parent's running Guid so the inherited Guid logic refers to the same
            // run.
            this.runningGuid = m_ParentAbortHandler.CurrentRunningGuid;
            m_ParentAbortHandler.AddParallelHandler(this);
        }

        #region IDisposable Members

        ~ParallelAbortHandler()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Not all classes will implement this.  The ones that have complex destructors will 
        // (so they avoid the Gen2 penalty of calling the finalizer if Dispose was called).
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only an explicit Dispose detaches from the parent; the finalizer path does not
                // touch the parent.
                m_ParentAbortHandler.RemoveParallelHandler(this);
            }
        }

        public override bool abortRequested()
        {
            return m_ParentAbortHandler.abortRequested();
        }
        #endregion
    }

    /// <summary>
    /// Child handler that reports an abort either when its parent does or after a fixed time has
    /// passed, whichever comes first.
    /// </summary>
    public class TimedAbortHandler : AbortHandler, IDisposable
    {
        private AbortHandler m_ParentAbortHandler;
        private Timer m_AutoTimer;
        private bool m_TimedOut;
        private bool m_Disposed;

        public TimedAbortHandler(AbortHandler parentIn, TimeSpan timeOut)
        {
            m_ParentAbortHandler = parentIn;
            this.runningGuid = m_ParentAbortHandler.CurrentRunningGuid;
            m_ParentAbortHandler.AddParallelHandler(this);
            // Created without a due time; the Change call below starts the countdown.
            m_AutoTimer = new Timer(new TimerCallback(this.DoAutoTimeout));
            m_TimedOut = false;
            m_Disposed = false;
            // An infinite period makes the timer fire once after timeOut and never repeat.
            m_AutoTimer.Change(timeOut, Timeout.InfiniteTimeSpan);
        }

        #region IDisposable Members

        ~TimedAbortHandler()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Not all classes will implement this.  The ones that have complex destructors will 
        // (so they avoid the Gen2 penalty of calling the finalizer if Dispose was called).
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the timer is disposed and the handler removed
            // only once.
            if (m_Disposed)
            {
                return;
            }
            if (disposing)
            {
                m_AutoTimer.Dispose();
                m_ParentAbortHandler.RemoveParallelHandler(this);
                m_Disposed = true;
            }
        }

        #endregion

        public override bool abortRequested()
        {
            bool rc = false;
            lock (this)
            {
                // The parent is asked under this handler's lock, so the parent's lock is taken
                // while this one is held.
                if (m_TimedOut || m_ParentAbortHandler.abortRequested())
                {
                    rc = true;
                }
            }
            return rc;
        }

        public bool TimedOut
        {
            get
            {
                bool rc;
                lock (this)
                {
                    rc = m_TimedOut;
                }
                return rc;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer fires; it returns early once Dispose has
        /// run.
        /// </summary>
        private void DoAutoTimeout(object state)
        {
            if (m_Disposed)
            {
                return;
            }
            lock (this)
            {
                m_TimedOut = true;
                // The event is set only while a caller holds it; later callers of getAbortEvent
                // see the timeout through abortRequested, which sets the event then.
                if (m_eventInUse)
                {
                    m_cancelEvent.Set();
                }
            }
        }
    }
}

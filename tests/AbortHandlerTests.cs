/*
 * Each fact builds a handler whose job is already registered, changes its state with doAbort,
 * forceAbort or setExecutingGuid, and then reads the result through abortRequested or the abort
 * event, sometimes from another thread. Every getAbortEvent or getAbortEventHandle call is paired
 * with its release call. Child handlers wrap a parent and are disposed either by using or by hand.
 * Blocking waits are bounded, so a missing signal fails the fact instead of hanging the run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Agilent.Physics;
using Xunit;

namespace Agilent.Physics.Tests
{
    public class AbortHandlerTests
    {
        /// <summary>
        /// Upper bound for every blocking wait, set far above the time a signal should take, so it
        /// is only reached when a signal never comes.
        /// </summary>
        private static readonly TimeSpan Generous = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The return value of setExecutingGuid is not needed here; the later facts show it reports
        /// whether an abort is pending for the guid just set.
        /// </summary>
        private static AbortHandler Running(Guid job)
        {
            AbortHandler handler = new AbortHandler();
            handler.setExecutingGuid(job);
            return handler;
        }

        [Fact]
        public void DoAbortAbortsTheRunningJob()
        {
            Guid job = Guid.NewGuid();
            AbortHandler handler = Running(job);
            Assert.False(handler.abortRequested());
            Assert.True(handler.doAbort(job));
            Assert.True(handler.abortRequested());
        }

        [Fact]
        public void ForceAbortAbortsWhateverRuns()
        {
            AbortHandler handler = Running(Guid.NewGuid());
            handler.forceAbort();
            Assert.True(handler.abortRequested());
        }

        [Fact]
        public void WaiterOnTheEventIsWokenByDoAbort()
        {
            Guid job = Guid.NewGuid();
            AbortHandler handler = Running(job);
            // The worker sets this only after it holds the abort event, so doAbort cannot run
            // before the worker has the event to wait on.
            ManualResetEvent waiting = new ManualResetEvent(false);
            Task<bool> waiter = Task.Run(() =>
            {
                bool abortState = false;
                AutoResetEvent abortEvent = handler.getAbortEvent(ref abortState);
                waiting.Set();
                // True only if the event was signalled within the bound; the worker then releases
                // its hold before returning the result.
                bool signalled = abortEvent.WaitOne(Generous);
                handler.releaseAbortEvent();
                return signalled;
            });
            Assert.True(waiting.WaitOne(Generous));
            Assert.True(handler.doAbort(job));
            Assert.True(waiter.Result);
        }

        [Fact]
        public void AbortEventHandleCarriesTheStateAndIsBalanced()
        {
            Guid job = Guid.NewGuid();
            AbortHandler handler = Running(job);
            // Starting from true shows that getAbortEventHandle writes the present state (false
            // here) instead of leaving the caller's value untouched.
            bool abortState = true;
            IntPtr first = handler.getAbortEventHandle(ref abortState);
            Assert.NotEqual(IntPtr.Zero, first);
            Assert.False(abortState);
            handler.releaseAbortEventHandle();

            handler.doAbort(job);
            // After doAbort and a balanced release, the same handle comes back, and the state
            // written is now true.
            Assert.Equal(first, handler.getAbortEventHandle(ref abortState));
            Assert.True(abortState);
            handler.releaseAbortEventHandle();

            AutoResetEvent abortEvent = handler.getAbortEvent(ref abortState);
            Assert.False(abortEvent.SafeWaitHandle.IsClosed);
            // The abort above left the event signalled, so a zero timeout returns true at once
            // without blocking.
            Assert.True(abortEvent.WaitOne(0));
            handler.releaseAbortEvent();
        }

        [Fact]
        public void ParallelChildFollowsItsParent()
        {
            Guid job = Guid.NewGuid();
            AbortHandler parent = Running(job);
            using (ParallelAbortHandler child = new ParallelAbortHandler(parent))
            {
                // Starts true for the same reason as above: the child must report its parent's
                // state, which is not yet aborted.
                bool abortState = true;
                AutoResetEvent abortEvent = child.getAbortEvent(ref abortState);
                Assert.False(abortState);
                parent.doAbort(job);
                Assert.True(abortEvent.WaitOne(Generous));
                Assert.True(child.abortRequested());
                child.releaseAbortEvent();
            }
        }

        [Fact]
        public void TimedHandlerAbortsAfterItsTimeout()
        {
            AbortHandler parent = Running(Guid.NewGuid());
            using (TimedAbortHandler timed = new TimedAbortHandler(parent, TimeSpan.FromMilliseconds(100)))
            {
                bool abortState = false;
                // With a 100 ms timeout and no doAbort call, the timer is the only thing that can
                // signal the event.
                Assert.True(timed.getAbortEvent(ref abortState).WaitOne(Generous));
                Assert.True(timed.TimedOut);
                Assert.True(timed.abortRequested());
                timed.releaseAbortEvent();
            }
        }

        [Fact]
        public void DoAbortRefusesAnotherGuidOrNothingRunning()
        {
            Guid job = Guid.NewGuid();
            AbortHandler handler = Running(job);
            // A guid other than the running job is refused and leaves no abort pending.
            Assert.False(handler.doAbort(Guid.NewGuid()));
            Assert.False(handler.abortRequested());

            AbortHandler idle = new AbortHandler();
            Assert.False(idle.doAbort(job));
            Assert.False(idle.doAbort(Guid.Empty));
            Assert.False(idle.setExecutingGuid(job));
            Assert.False(idle.abortRequested());
        }

        [Fact]
        public void SetExecutingGuidKeepsTheAbortUntilEmptyClearsIt()
        {
            Guid job = Guid.NewGuid();
            AbortHandler handler = Running(job);
            handler.doAbort(job);
            // The pending abort stays tied to job: switching to another guid reports false and
            // hides it, and switching back reports true and shows it again.
            Assert.False(handler.setExecutingGuid(Guid.NewGuid()));
            Assert.False(handler.abortRequested());
            Assert.True(handler.setExecutingGuid(job));
            Assert.True(handler.abortRequested());

            // Per the assertions that follow, this clears the pending abort, so job no longer
            // counts as aborted afterwards.
            handler.setExecutingGuid(Guid.Empty);
            Assert.False(handler.setExecutingGuid(job));
            Assert.False(handler.abortRequested());
        }

        [Fact]
        public void GetAbortEventSetsOrResetsFromThePresentState()
        {
            Guid job = Guid.NewGuid();
            AbortHandler handler = Running(job);
            bool abortState = false;
            // The event is held while doAbort signals it, so the next getAbortEvent must reset it
            // to match the new, non-aborted job.
            handler.getAbortEvent(ref abortState);
            handler.doAbort(job);
            handler.releaseAbortEvent();

            Guid next = Guid.NewGuid();
            handler.setExecutingGuid(next);
            Assert.False(handler.getAbortEvent(ref abortState).WaitOne(0));
            Assert.False(abortState);
            handler.releaseAbortEvent();

            handler.doAbort(next);
            Assert.True(handler.getAbortEvent(ref abortState).WaitOne(0));
            Assert.True(abortState);
            handler.releaseAbortEvent();
        }

        [Fact]
        public void DisposedChildrenNoLongerFollowOrTimeOut()
        {
            Guid job = Guid.NewGuid();
            AbortHandler parent = Running(job);
            ParallelAbortHandler child = new ParallelAbortHandler(parent);
            TimedAbortHandler timed = new TimedAbortHandler(parent, TimeSpan.FromMilliseconds(500));
            // Both children are disposed before the parent aborts, so neither may react to it.
            timed.Dispose();
            child.Dispose();
            bool abortState = true;
            AutoResetEvent abortEvent = child.getAbortEvent(ref abortState);
            parent.doAbort(job);
            // A disposed child must not pass on the parent's abort, so its event stays
            // unsignalled.
            Assert.False(abortEvent.WaitOne(0));

            // The sleep is three times the 500 ms timeout, so a timer still running after Dispose
            // would have set TimedOut.
            Thread.Sleep(1500);
            Assert.False(timed.TimedOut);
        }

        [Fact]
        public void TimedHandlerAbortsWithItsParent()
        {
            Guid job = Guid.NewGuid();
            AbortHandler parent = Running(job);
            // A one-hour timeout keeps the timer out of the test, so the signal must come from the
            // parent's doAbort, and TimedOut stays false.
            using (TimedAbortHandler timed = new TimedAbortHandler(parent, TimeSpan.FromHours(1)))
            {
                bool abortState = true;
                AutoResetEvent abortEvent = timed.getAbortEvent(ref abortState);
                parent.doAbort(job);
                Assert.True(abortEvent.WaitOne(0));
                Assert.True(timed.abortRequested());
                Assert.False(timed.TimedOut);
                timed.releaseAbortEvent();
            }
        }
    }
}

using System;
using System.Threading;
using Agilent.EE.SolutionAdvisor.Interfaces;
using Agilent.Physics;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The host's part: register the running job, let a worker wait on the abort event,
            // then abort the job from this thread.
            AbortHandler parent = new AbortHandler();
            IPhysicsAbortHandler handler = parent;
            Guid job = Guid.NewGuid();
            handler.setExecutingGuid(job);

            ManualResetEvent waiting = new ManualResetEvent(false);
            Thread worker = new Thread(() =>
            {
                bool abortState = false;
                AutoResetEvent abortEvent = handler.getAbortEvent(ref abortState);
                waiting.Set();
                bool signalled = abortEvent.WaitOne(TimeSpan.FromSeconds(10));
                Console.WriteLine("Worker: event signalled = {0}, abortRequested = {1}",
                    signalled, handler.abortRequested());
                handler.releaseAbortEvent();
            });
            worker.Start();
            waiting.WaitOne();
            Console.WriteLine("Main: doAbort({0}) = {1}", job, handler.doAbort(job));
            worker.Join();

            // A timed handler on a parent that runs a new job aborts by itself after its timeout.
            parent.setExecutingGuid(Guid.NewGuid());
            using (TimedAbortHandler timed = new TimedAbortHandler(parent, TimeSpan.FromMilliseconds(200)))
            {
                bool abortState = false;
                AutoResetEvent abortEvent = timed.getAbortEvent(ref abortState);
                bool signalled = abortEvent.WaitOne(TimeSpan.FromSeconds(10));
                timed.releaseAbortEvent();
                Console.WriteLine("Timed: event signalled = {0}, TimedOut = {1}", signalled, timed.TimedOut);
            }
        }
    }
}

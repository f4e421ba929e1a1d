// Stand-in for the host program's interfaces assembly, which is not available here: only the
// abort contract that AbortHandler implements and a host calls through the interface.
using System;
using System.Threading;

namespace Agilent.EE.SolutionAdvisor.Interfaces
{
    public interface IPhysicsAbortHandler
    {
        bool doAbort(Guid whoToAbort);
        void forceAbort();
        bool setExecutingGuid(Guid whoIsExecuting);
        bool abortRequested();
        AutoResetEvent getAbortEvent(ref bool abortState);
        void releaseAbortEvent();
        IntPtr getAbortEventHandle(ref bool abortState);
        void releaseAbortEventHandle();
    }
}

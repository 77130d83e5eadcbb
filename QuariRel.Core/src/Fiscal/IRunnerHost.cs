/*
 * Callbacks through which a runner reports status, logs and waits with cancellation.
 */
using System.Threading;

namespace QuariRel.Core.Fiscal
{
    public interface IRunnerHost
    {
        void Status(string message);
        void Log(string message);
        bool Wait(int milliseconds, CancellationToken token);
    }
}

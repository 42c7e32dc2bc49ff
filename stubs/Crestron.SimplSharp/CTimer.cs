// Stand-in for the control processor's library (Crestron.SimplSharp), which no registry serves:
// only the members the client uses. A timer in milliseconds on System.Threading.Timer.
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallback(object userSpecific);

    public class CTimer
    {
        readonly Timer timer;

        // Starts at once; the callback runs once after dueTime.
        public CTimer(CTimerCallback callback, long dueTime)
        {
            timer = new Timer(state => callback(state), null, dueTime, Timeout.Infinite);
        }

        // Restarts the timer to run once after dueTime.
        public void Reset(long dueTime)
        {
            timer.Change(dueTime, Timeout.Infinite);
        }

        // Restarts the timer to run after dueTime, then every period.
        public void Reset(long dueTime, long period)
        {
            timer.Change(dueTime, period);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}

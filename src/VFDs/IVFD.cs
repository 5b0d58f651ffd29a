/*
 * Declares drive control: speed in hertz, start, stop and release, plus a fatal-error event and
 * connection name.
 */
using GeneralEventArg;

namespace VFDs
{

    public interface IVFD
    {
        event System.EventHandler<GeneralEventArgs> FatalError;

        string ConnectionName { get; }
        void SetSpeed(double speedHz);
        double GetSpeed();
        void Start();
        void Stop();
        void Dispose();
    }
}

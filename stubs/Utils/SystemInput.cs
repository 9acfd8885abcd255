// Stands in for the system input library: input is not injected on this machine; each call is
// traced instead, and a mouse move wakes the stand-in monitor of PInvoke as real input would.
using Crestron.Net.Utils.Win32;

namespace Crestron.Net.Utils.SystemInput
{
    /// <summary>
    /// Mouse and key joins. The program names the type only.
    /// </summary>
    public enum DMKJ
    {
    }

    public static class SysInputMouse
    {
        public static void InjectMouseMoveEvent(int dx, int dy, bool bAbsolute)
        {
            DbgTrace.TraceVerbose("SysInputMouse - mouse move, dx={0}, dy={1}, absolute={2}", dx, dy, bAbsolute);
            PInvoke.SetMonitorPower(true);
        }
    }

    public class JoinMouseKeySrv
    {
        public void Initialize()
        {
            DbgTrace.TraceAlways("JoinMouseKeySrv - started");
        }

        public void OnDigitalKey(DMKJ iJoin, int iValue)
        {
            DbgTrace.TraceVerbose("JoinMouseKeySrv - key join={0}, value={1}", iJoin, iValue);
        }

        public void Dispose()
        {
            DbgTrace.TraceAlways("JoinMouseKeySrv - stopped");
        }
    }
}

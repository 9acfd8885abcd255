namespace Crestron.UtsSlaveMgr
{
    /// <summary>
    /// Passes joins between a VMK part and the firmware, the same way SlaveCCSTx does, on its own
    /// port.
    /// </summary>
    class SlaveVMK : SlaveCCSTx
    {
        public SlaveVMK(IpcServer ipcServer, MainWindow mainWindow, SlaveType type)
            : base(ipcServer, mainWindow, type)
        {
        }

        protected override int ListenPort
        {
            get { return 49352; }
        }
    }
}

/*
 * Checks how each slave translates joins between a connected device and the firmware. Each test
 * creates the slave and connects a device on the slave's port. It sends joins from the device and
 * expects the firmware lines, then sends joins from the firmware and expects the device lines,
 * including their slot lists. Some device joins are renumbered, some are dropped, and some pass
 * unchanged.
 */
using Crestron.Net.Socket;
using Crestron.UtsSlaveMgr;
using Xunit;

namespace UtsSlaveMgr.Tests
{
    [Collection("App")]
    public class PartSlaveTests
    {
        private readonly App m_app;

        public PartSlaveTests(App app)
        {
            m_app = app;
            m_app.Fw.Clear();
        }

        [Fact]
        public void AvBoardAppliesItsSlotRulesBothWays()
        {
            m_app.Create(SlaveType.AVBoard);
            // The AVBoard slave listens on 49348.
            using (Part board = m_app.Connect(49348, 40))
            {
                // On connect, the firmware gets join 18536 at 0, here marked as coming from
                // AVBoard.
                m_app.Fw.Expect("digital from AVBoard(43) join=18536 value=0");
                // A clear-all from the board makes the slave answer with join 423 on slots 1 and 2
                // and send 27343 at 0 to the firmware.
                board.Send(CipWire.CLEAR_ALL, null);
                board.Expect("digital join=423 value=1 slots=[1]");
                board.Expect("digital join=423 value=1 slots=[2]");
                m_app.Fw.Expect("digital from AVBoard(43) join=27343 value=0");

                // Of these five slotted joins, only join 10 on slot 1 reaches the firmware with
                // its own number; the others come out as 27341 and 27332 or not at all.
                board.Join(CnsMsgType.eDigital, 4, 1, 3);
                board.Join(CnsMsgType.eDigital, 5, 1, 7);
                board.Join(CnsMsgType.eDigital, 301, 1, 2);
                board.Join(CnsMsgType.eDigital, 480, 1, 19);
                board.Join(CnsMsgType.eDigital, 10, 1, 1);
                m_app.Fw.Expect("digital from AVBoard(43) join=27341 value=1");
                m_app.Fw.Expect("digital from AVBoard(43) join=27332 value=1");
                m_app.Fw.Expect("digital from AVBoard(43) join=10 value=1 slots=[1]");
                // Lines is checked right after the expectations above, so this covers only what
                // has arrived by now.
                Assert.DoesNotContain(m_app.Fw.Lines, l => l.Contains("join=27340") || l.Contains("join=27349"));

                // Firmware 27336 comes out as 482 on slot 19, 27340 as 4 on slot 7, analog 19436
                // as analog 3 with no slot, and serial 20018 as 284 on slot 18.
                m_app.Fw.Digital(SlaveType.AVBoard, 27336, 1);
                m_app.Fw.Digital(SlaveType.AVBoard, 27336, 0);
                m_app.Fw.Digital(SlaveType.AVBoard, 27340, 1);
                m_app.Fw.Analog(SlaveType.AVBoard, 19436, 2);
                m_app.Fw.Serial(SlaveType.AVBoard, 20018, "on");
                board.Expect("digital join=482 value=1 slots=[19]");
                board.Expect("digital join=482 value=0 slots=[19]");
                board.Expect("digital join=4 value=1 slots=[7]");
                board.Expect("analog join=3 value=2 slots=[]");
                board.Expect("serial join=284 text=\"on\" slots=[18]");
            }
        }

        [Fact]
        public void AvBoardFallsBackToTheInputStillLive()
        {
            m_app.Create(SlaveType.AVBoard);
            using (Part board = m_app.Connect(49348, 41))
            {
                // The analog values go in order: slot 1 gets 1920, slot 16 gets 1280, then slot 1
                // drops to 0.
                board.Join(CnsMsgType.eAnalog, 402, 1920, 1);
                board.Join(CnsMsgType.eAnalog, 402, 1280, 16);
                board.Join(CnsMsgType.eAnalog, 402, 0, 1);
                // When slot 1 drops to 0, the raw join is forwarded and 19437 becomes 3; when slot
                // 16 also drops, 19437 becomes 4.
                m_app.Fw.Expect("analog from AVBoard(43) join=402 value=0 slots=[1]");
                m_app.Fw.Expect("analog from AVBoard(43) join=19437 value=3");
                board.Join(CnsMsgType.eAnalog, 402, 0, 16);
                m_app.Fw.Expect("analog from AVBoard(43) join=19437 value=4");
            }
        }

        [Fact]
        public void DmTxPrefixesItsSlotsAndSlottedFirmwareJoinsReachEverySlaveThatTakesThem()
        {
            m_app.Create(SlaveType.DmTx);
            m_app.Create(SlaveType.AVBoard);
            using (Part dmtx = m_app.Connect(49349, 42))
            using (Part board = m_app.Connect(49348, 43))
            {
                // The DmTx slave puts slots 1,1 in front of each device join: no slot gives [1,1]
                // and slot 3 gives [1,1,3].
                dmtx.Join(CnsMsgType.eDigital, 5, 1);
                dmtx.Serial(6, "x", 3);
                m_app.Fw.Expect("digital from DmTx(50) join=5 value=1 slots=[1,1]");
                m_app.Fw.Expect("serial from DmTx(50) join=6 text=\"x\" slots=[1,1,3]");

                // The first byte array of each payload is the firmware's slot path: [1] matches
                // the board, while [1,1] and [1,1,4] match DmTx.
                m_app.Fw.Send(IpcConst.SLOTTED_DIGITAL, 0, IpcConst.JoinPayload(new byte[] { 1 }, 11, 1));
                m_app.Fw.Send(IpcConst.SLOTTED_ANALOG, 0, IpcConst.JoinPayload(new byte[] { 1, 1, 4 }, 12, 7));
                m_app.Fw.Send(IpcConst.SLOTTED_SERIAL, 0, IpcConst.SerialPayload(new byte[] { 1, 1 }, 13, "s"));
                m_app.Fw.Send(IpcConst.SLOTTED_DIGITAL, 0, IpcConst.JoinPayload(new byte[] { 1, 2 }, 14, 1));
                board.Expect("digital join=11 value=1 slots=[1]");
                // DmTx removes its 1,1 prefix, so [1,1,4] reaches the device as slot 4 and [1,1]
                // as no slot.
                dmtx.Expect("analog join=12 value=7 slots=[4]");
                dmtx.Expect("serial join=13 text=\"s\" slots=[]");
                // The [1] join goes only to the board, and the [1,2] join goes to neither device.
                dmtx.ExpectNone("digital join=11 value=1 slots=[]");
                Assert.DoesNotContain(board.Lines, l => l.Contains("join=12") || l.Contains("join=13") || l.Contains("join=14"));
                Assert.DoesNotContain(dmtx.Lines, l => l.Contains("join=14"));
            }
        }

        [Fact]
        public void RigelDockTranslatesJoinsBothWays()
        {
            m_app.Create(SlaveType.RigelDock);
            // The RigelDock slave listens on 49354.
            using (Part dock = m_app.Connect(49354, 44))
            {
                m_app.Fw.Expect("digital from AVBoard(43) join=18536 value=0");
                // Dock join 1 on slot 2 becomes 27702 and join 7 with no slot becomes 27725, while
                // join 2 on slot 1 is not forwarded under its own number.
                dock.Join(CnsMsgType.eDigital, 1, 1, 2);
                dock.Join(CnsMsgType.eDigital, 7, 1);
                dock.Join(CnsMsgType.eDigital, 2, 1, 1);
                m_app.Fw.Expect("digital from RigelDock(59) join=27702 value=1");
                m_app.Fw.Expect("digital from RigelDock(59) join=27725 value=1");
                m_app.Fw.ExpectNone("digital from RigelDock(59) join=2 value=1");

                // Each of these firmware joins reaches the dock twice: as join 1 and under its own
                // number.
                m_app.Fw.Digital(SlaveType.RigelDock, 27708, 1);
                m_app.Fw.Digital(SlaveType.RigelDock, 27720, 0);
                dock.Expect("digital join=1 value=1 slots=[]");
                dock.Expect("digital join=27708 value=1 slots=[]");
                // 27720 at 0 arrives as join 1 on slot 19, while 27708 arrives as join 1 with no
                // slot.
                dock.Expect("digital join=1 value=0 slots=[19]");
                dock.Expect("digital join=27720 value=0 slots=[]");
            }
        }

        [Fact]
        public void CcsTxAndVmkForwardJoinsBothWays()
        {
            m_app.Create(SlaveType.CCSTx);
            m_app.Create(SlaveType.VMK);
            using (Part tx = m_app.Connect(49351, 45))
            using (Part vmk = m_app.Connect(49352, 46))
            {
                // CCSTx on 49351 and VMK on 49352 pass joins unchanged in both directions, with no
                // slots added.
                tx.Join(CnsMsgType.eAnalog, 21, 2);
                vmk.Serial(31, "yo");
                m_app.Fw.Expect("analog from CCSTx(54) join=21 value=2");
                m_app.Fw.Expect("serial from VMK(55) join=31 text=\"yo\"");

                m_app.Fw.Digital(SlaveType.CCSTx, 40, 1);
                m_app.Fw.Serial(SlaveType.VMK, 41, "abc");
                tx.Expect("digital join=40 value=1 slots=[]");
                vmk.Expect("serial join=41 text=\"abc\" slots=[]");
            }
        }
    }
}

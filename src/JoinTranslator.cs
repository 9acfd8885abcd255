using System;
using System.Collections.Generic;
using System.Linq;

namespace Crestron.UtsSlaveMgr
{
    // Represents unique Join number for a certain slot, and join type
    class JoinNode
    {
        public int JoinNum { get; set; }
        public int SlotNum { get; set; }
        public JoinType Type { get; set; }

        public JoinNode(int nJoinNum, int nSlotNum, JoinType type)
        {
            JoinNum = nJoinNum;
            SlotNum = nSlotNum;
            Type = type;
        }

        /// <summary>
        /// Two nodes are equal only when join number, slot and type all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            JoinNode obj2 = obj as JoinNode;
            if (obj2 == null) { return false; }

            return (obj2.JoinNum == this.JoinNum) && (obj2.SlotNum == this.SlotNum) && (obj2.Type == this.Type);
        }

        /// <summary>
        /// Equal nodes have equal sums, so Dictionary lookups work; different nodes can still
        /// collide, such as join 1 slot 2 and join 2 slot 1.
        /// </summary>
        public override int GetHashCode()
        {
            return (JoinNum.GetHashCode() + SlotNum.GetHashCode() + Type.GetHashCode());
        }
    }

    // Primary class that manages joins used on panel to what needs to be used internally

    // Internally in UTS this is what is needed (absraction to UC client):
    // Boolean from UC client side should be (joinIn, slotId=10013, siganlType=boolean), joinIn = 222 (uc current hook)
    // Translate this to (joinIn, slotId=10016, signalType=boolean), instead of booleadn=222, it should be serial=5001 (UC standard)
    // Similarly for outboud from UC to the panel:
    // string (joinOut, slotId=10016, signalType=string), booleaon = 5002 (UC standard),
    // needs to translate to (boolean = 228, server slot = 10013) - UC inteded join within device, instead of standard join
    // That is the usage for this class.
    class JoinTranslator
   
    {
        Dictionary<JoinNode, JoinNode> DigitalMap;
        Dictionary<JoinNode, JoinNode> AnalogMap;
        Dictionary<JoinNode, JoinNode> SerialMap;

        public JoinTranslator()
        {
            DigitalMap = new Dictionary<JoinNode, JoinNode>();
            AnalogMap = new Dictionary<JoinNode, JoinNode>();
            SerialMap = new Dictionary<JoinNode, JoinNode>();
        }

        /// <summary>
        /// Each pair is stored in both directions, so one Add serves inbound and outbound lookups.
        /// Adding a node that already exists either way makes Dictionary.Add throw, which can leave
        /// only the first direction stored.
        /// </summary>
        public void Add(JoinNode From, JoinNode To)
        {
            if (From.Type != To.Type) { throw new Exception("Join types in translation pair must match."); }

            switch (From.Type)
            {
                case JoinType.Digital:
                    DigitalMap.Add(From, To);
                    DigitalMap.Add(To, From);
                    break;

                case JoinType.Analog:
                    AnalogMap.Add(From, To);
                    AnalogMap.Add(To, From);
                    break;

                case JoinType.Serial:
                    SerialMap.Add(From, To);
                    SerialMap.Add(To, From);
                    break;
            }
        }

        public bool TranslateJoin(JoinType type, int nJoin, int nSlot,
                                    out int nNewJoin, out int nNewSlot)
        {
            Dictionary<JoinNode, JoinNode> dMap;

            // Any type other than Analog or Serial is looked up in the digital map.
            switch (type)
            {
                case JoinType.Analog:
                    dMap = AnalogMap;
                    break;

                case JoinType.Serial:
                    dMap = SerialMap;
                    break;

                case JoinType.Digital:
                default:
                    dMap = DigitalMap;
                    break;
            }


            // When no mapping is found the outputs still hold the input join and slot, so callers
            // can use them without checking the result.
            nNewJoin = nJoin;
            nNewSlot = nSlot;

            JoinNode search = new JoinNode(nJoin, nSlot, type);

            JoinNode result;

            // to avoid returning any uninitialized join for same type that might be stored.
            if (dMap.TryGetValue(search, out result))
            {
                nNewJoin = result.JoinNum;
                nNewSlot = result.SlotNum;
                return true;
            }

            return false;
        }
    }
}

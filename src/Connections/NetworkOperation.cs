/*
 * Declares control-group and control-message operations. Their bodies are empty except
 * SendControl, which walks its arrays without acting on them and writes an empty debug line. The
 * class keeps no state.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace PrilaDex.Connections
{
    class NetworkOperation
    {
        public void MakeControlGroupList(UInt16 group)
        {

        }

        public void DeleteControlGroupList(UInt16 group)
        {


        }

        public void SendControl(byte Seq, UInt16[] nodeIds, byte[] data)
        {
            foreach (var item in nodeIds)
            {
            }



            foreach (var i in data)
            {
            }


            Debug.WriteLine("");
        }

        public void RecvControl(byte Seq, UInt16[] nodeIds, byte[] data)
        {
        }




        private void Operation()
        {
        }

    }
}

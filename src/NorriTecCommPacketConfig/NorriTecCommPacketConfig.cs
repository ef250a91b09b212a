/*
 * Holds process-wide settings in static fields. The QCPC values start at zero and take their
 * defaults only when SetQCPCDefaultValue copies the matching constants in. The alarm flags all
 * start false.
 */
using System;

namespace PrilaDex.NorriTecCommPacketConfig
{
    public class NorriTecCommPacketConfig
    {


        public static UInt16 QCPCRtTTL = 0;
        public static UInt16 QCPCRtAliveCnt = 0;
        public static UInt16 QCPCRtReqCnt = 0;
        public static UInt16 QCPCRtResCyl = 0;
        public static UInt16 QCPCRtNodeNum = 0;
        public static UInt16 QCPCCtTTL = 0;
        public static UInt16 QCPCCtReqCnt = 0;
        /// <summary>
        /// QCPCScanType has no default constant, and SetQCPCDefaultValue leaves it unchanged.
        /// </summary>
        public static UInt16 QCPCScanType = 0;

        public const UInt16 QCPCRtTTLDefault = 3;
        public const UInt16 QCPCRtAliveCntDefault = 4;
        public const UInt16 QCPCRtReqCntDefault = 1;
        public const UInt16 QCPCRtResCylDefault = 2;
        public const UInt16 QCPCRtNodeNumDefault = 1;
        public const UInt16 QCPCCtTTLDefault = 3;
        public const UInt16 QCPCCtReqCntDefault = 2;

        /// <summary>
        /// Always returns true, and overwrites any values changed earlier.
        /// </summary>
        public static bool SetQCPCDefaultValue()
        {
            // Set Default Value to New
            QCPCRtTTL = QCPCRtTTLDefault;
            QCPCRtAliveCnt = QCPCRtAliveCntDefault;
            QCPCRtReqCnt = QCPCRtReqCntDefault;
            QCPCRtResCyl = QCPCRtResCylDefault;
            QCPCRtNodeNum = QCPCRtNodeNumDefault;
            QCPCCtTTL = QCPCCtTTLDefault;
            QCPCCtReqCnt = QCPCCtReqCntDefault;
            return true;
        }


    }

    public class NorritecAlarmConfig
    {
        /// <summary>
        /// Each flag is a single static value shared by the whole process.
        /// </summary>
        public static bool redAlarm = false;
        public static bool yellowAlarm = false;
        public static bool greenAlarm = false;
        public static bool blueAlarm = false;
        public static bool whiteAlarm = false;
        public static bool soundAlarm = false;




    }
}

// Stand-in for the camera SDK's C# wrapper (NetSDKCS): only the types that RealLoadPicDemo uses.
// The real SDK and its native library are not available here; see README.md.
using System;
using System.Runtime.InteropServices;

namespace NetSDKCS
{
    public delegate int fAnalyzerDataCallBack(IntPtr lAnalyzerHandle, uint dwAlarmType, IntPtr pAlarmInfo, IntPtr pBuffer, uint dwBufSize, IntPtr dwUser, int nSequence, IntPtr reserved);

    public delegate void fHaveReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);

    public enum EM_LOGIN_SPAC_CAP_TYPE
    {
        TCP,
    }

    public enum EM_EVENT_IVS_TYPE : uint
    {
        ALL = 1,
        TRAFFIC_RUNREDLIGHT,
        TRAFFICJUNCTION,
        TRAFFICGATE,
        TRAFFIC_TURNLEFT,
        TRAFFIC_TURNRIGHT,
        TRAFFIC_OVERSPEED,
        TRAFFIC_UNDERSPEED,
        TRAFFIC_MANUALSNAP,
        TRAFFIC_PARKINGSPACEPARKING,
        TRAFFIC_PARKINGSPACENOPARKING,
    }

    public class NETClientExcetion : Exception
    {
        public NETClientExcetion(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    /// <summary>
    /// Only nChanNum is declared; the SDK's device info carries more fields, such as the serial
    /// number, so this struct's size and layout are not the SDK's.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEVICEINFO_Ex
    {
        public int nChanNum;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_TIME_EX
    {
        public uint dwYear;
        public uint dwMonth;
        public uint dwDay;
        public uint dwHour;
        public uint dwMinute;
        public uint dwSecond;
        public uint dwMillisecond;

        public override string ToString()
        {
            return $"{dwYear:D4}-{dwMonth:D2}-{dwDay:D2} {dwHour:D2}:{dwMinute:D2}:{dwSecond:D2}.{dwMillisecond:D3}";
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_MSG_OBJECT
    {
        /// <summary>
        /// Plate text, null padded.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] szText;
    }

    /// <summary>
    /// This and the other event structs here hold only UTC, stuObject and, for the two speed
    /// events, nSpeed; the SDK's structs carry many more fields, so offsets read from pAlarmInfo
    /// with these types hold only for this stub.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_RUNREDLIGHT_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFICJUNCTION_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFICGATE_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_TURNLEFT_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_TURNRIGHT_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_OVERSPEED_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
        public int nSpeed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_UNDERSPEED_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
        public int nSpeed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_PARKINGSPACEPARKING_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DEV_EVENT_TRAFFIC_PARKINGSPACENOPARKING_INFO
    {
        public NET_TIME_EX UTC;
        public NET_MSG_OBJECT stuObject;
    }
}

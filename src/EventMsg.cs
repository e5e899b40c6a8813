using System;
using NetSDKCS;

namespace RealLoadPicDemo
{
    /// <summary>
    /// One event copied out of the SDK's callback, waiting in the queue for ProcessEvent.
    /// </summary>
    public class EventMsg
    {
        public IntPtr LoginID { get; set; }

        public IntPtr AnalysisHandle { get; set; }

        public EM_EVENT_IVS_TYPE AlarmType { get; set; }

        public object AlarmInfo { get; set; }

        public byte[] AlarmBuffer { get; set; }

        public uint BufferSize { get; set; }
    }
}

/*
 * Holds one camera's address, credentials, login handle, status, channel count and subscription
 * map, and makes a member-by-member copy of it.
 */
using System;
using System.Collections.Concurrent;

namespace RealLoadPicDemo
{
    public class Device
    {
        public string IP { get; set; }

        public ushort Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public Status DeviceStatus { get; set; }

        public IntPtr LoginID { get; set; }

        public int ChannelCount { get; set; }

        /// <summary>
        /// Subscription handle to channel number.
        /// </summary>
        public ConcurrentDictionary<IntPtr, int> ChannelDic { get; set; }

        /// <summary>
        /// The copy refers to the same ChannelDic object as the original, so a subscription added
        /// or removed through either shows in both; the other members are values or immutable
        /// strings.
        /// </summary>
        public static Device Copy(Device dev)
        {
            Device copy = new Device();
            copy.IP = dev.IP;
            copy.Port = dev.Port;
            copy.UserName = dev.UserName;
            copy.Password = dev.Password;
            copy.DeviceStatus = dev.DeviceStatus;
            copy.LoginID = dev.LoginID;
            copy.ChannelCount = dev.ChannelCount;
            copy.ChannelDic = dev.ChannelDic;
            return copy;
        }
    }
}

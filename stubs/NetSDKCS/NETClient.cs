// Stand-in for the camera SDK's NETClient and for the cameras behind it; see README.md.
// A camera is any TCP listener that writes lines: its first line is its number of channels,
// each further line one event "channel,TYPE,plate,speed,picture file".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NetSDKCS
{
    public static class NETClient
    {
        private const int ERROR_CONNECT = 1;
        private const int ERROR_NO_CHANNEL_COUNT = 2;
        private const int ERROR_INVALID_HANDLE = 3;
        private const int TIMEOUT_MS = 5000;
        private const int RECONNECT_INTERVAL_MS = 3000;
        private const int PLATE_SIZE = 128;

        private static ConcurrentDictionary<IntPtr, Connection> m_LoginDic = new ConcurrentDictionary<IntPtr, Connection>();
        private static ConcurrentDictionary<IntPtr, Subscription> m_SubscriptionDic = new ConcurrentDictionary<IntPtr, Subscription>();
        private static int m_LastHandle;
        private static int m_Sequence;
        private static fHaveReConnectCallBack m_ReConnectCallBack;
        private static IntPtr m_ReConnectUser;

        private class Connection
        {
            public IntPtr LoginID;
            public string IP;
            public int Port;
            public TcpClient Client;
            public StreamReader Reader;
            public volatile bool LoggedOut;
        }

        private class Subscription
        {
            public IntPtr LoginID;
            public int Channel;
            public uint AlarmType;
            public fAnalyzerDataCallBack CallBack;
            public IntPtr User;
        }

        public static void SetAutoReconnect(fHaveReConnectCallBack cbAutoConnect, IntPtr dwUser)
        {
            m_ReConnectCallBack = cbAutoConnect;
            m_ReConnectUser = dwUser;
        }

        /// <summary>
        /// The camera stand-in has no accounts, so the user name and password are not checked.
        /// </summary>
        public static IntPtr Login(string pchDVRIP, ushort wDVRPort, string pchUserName, string pchPassword, EM_LOGIN_SPAC_CAP_TYPE emSpecCap, IntPtr pCapParam, ref NET_DEVICEINFO_Ex deviceInfo)
        {
            // emSpecCap and pCapParam are ignored here, and the link is always a plain TCP
            // connection to the given port, whereas the SDK uses them to choose how to log in.
            Connection conn = new Connection();
            conn.IP = pchDVRIP;
            conn.Port = wDVRPort;
            deviceInfo.nChanNum = Connect(conn);
            conn.LoginID = new IntPtr(Interlocked.Increment(ref m_LastHandle));
            m_LoginDic[conn.LoginID] = conn;
            Thread thread = new Thread(() => Receive(conn));
            thread.IsBackground = true;
            thread.Start();
            return conn.LoginID;
        }

        public static IntPtr RealLoadPicture(IntPtr lLoginID, int nChannelID, uint dwAlarmType, bool bNeedPicFile, fAnalyzerDataCallBack cbAnalyzerData, IntPtr dwUser, IntPtr reserved)
        {
            if (!m_LoginDic.ContainsKey(lLoginID))
            {
                throw new NETClientExcetion(ERROR_INVALID_HANDLE, "Unknown login handle " + lLoginID);
            }
            // bNeedPicFile and reserved are ignored, so every matching event arrives with its
            // picture buffer; in the SDK, bNeedPicFile says whether pictures are wanted at all.
            Subscription sub = new Subscription();
            sub.LoginID = lLoginID;
            sub.Channel = nChannelID;
            sub.AlarmType = dwAlarmType;
            sub.CallBack = cbAnalyzerData;
            sub.User = dwUser;
            IntPtr handle = new IntPtr(Interlocked.Increment(ref m_LastHandle));
            m_SubscriptionDic[handle] = sub;
            return handle;
        }

        public static bool StopLoadPic(IntPtr lAnalyzerHandle)
        {
            Subscription sub;
            if (!m_SubscriptionDic.TryRemove(lAnalyzerHandle, out sub))
            {
                throw new NETClientExcetion(ERROR_INVALID_HANDLE, "Unknown subscription handle " + lAnalyzerHandle);
            }
            return true;
        }

        public static bool Logout(IntPtr lLoginID)
        {
            Connection conn;
            if (!m_LoginDic.TryRemove(lLoginID, out conn))
            {
                throw new NETClientExcetion(ERROR_INVALID_HANDLE, "Unknown login handle " + lLoginID);
            }
            conn.LoggedOut = true;
            conn.Client.Close();
            EndSubscriptions(lLoginID);
            return true;
        }

        /// <summary>
        /// Connects to the camera and reads its first line, the number of channels.
        /// </summary>
        private static int Connect(Connection conn)
        {
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(conn.IP, conn.Port).Wait(TIMEOUT_MS))
                {
                    throw new TimeoutException("Connection timed out");
                }
            }
            catch (Exception ex)
            {
                client.Close();
                throw new NETClientExcetion(ERROR_CONNECT, $"{conn.IP}:{conn.Port} {ex.GetBaseException().Message}");
            }

            client.ReceiveTimeout = TIMEOUT_MS;
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.Default);
            string line = null;
            int channelCount;
            try
            {
                line = reader.ReadLine();
            }
            catch (IOException)
            {
            }
            if (line == null || !int.TryParse(line.Trim(), out channelCount))
            {
                client.Close();
                throw new NETClientExcetion(ERROR_NO_CHANNEL_COUNT, $"{conn.IP}:{conn.Port} sent no number of channels");
            }
            client.ReceiveTimeout = 0;
            conn.Client = client;
            conn.Reader = reader;
            return channelCount;
        }

        /// <summary>
        /// Runs on a thread of its own for each login: hands each line on as an event, and when
        /// the camera closes the connection, ends the login's subscriptions and connects again
        /// until Logout.
        /// </summary>
        private static void Receive(Connection conn)
        {
            while (!conn.LoggedOut)
            {
                try
                {
                    string line;
                    while ((line = conn.Reader.ReadLine()) != null)
                    {
                        Dispatch(conn.LoginID, line);
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                conn.Client.Close();
                EndSubscriptions(conn.LoginID);
                while (!conn.LoggedOut && !Reconnect(conn))
                {
                }
            }
            conn.Client.Close();
        }

        private static bool Reconnect(Connection conn)
        {
            Thread.Sleep(RECONNECT_INTERVAL_MS);
            try
            {
                Connect(conn);
            }
            catch (NETClientExcetion)
            {
                return false;
            }
            if (!conn.LoggedOut && m_ReConnectCallBack != null)
            {
                IntPtr ip = Marshal.StringToHGlobalAnsi(conn.IP);
                try
                {
                    m_ReConnectCallBack(conn.LoginID, ip, conn.Port, m_ReConnectUser);
                }
                finally
                {
                    Marshal.FreeHGlobal(ip);
                }
            }
            return true;
        }

        private static void EndSubscriptions(IntPtr lLoginID)
        {
            foreach (KeyValuePair<IntPtr, Subscription> kvp in m_SubscriptionDic)
            {
                if (kvp.Value.LoginID == lLoginID)
                {
                    Subscription sub;
                    m_SubscriptionDic.TryRemove(kvp.Key, out sub);
                }
            }
        }

        /// <summary>
        /// Hands one event line to every subscription of the login that takes its channel and
        /// type. A line that does not parse, or whose picture cannot be read, is skipped.
        /// </summary>
        private static void Dispatch(IntPtr lLoginID, string line)
        {
            string[] fields = line.Split(new char[] { ',' }, 5);
            int channel;
            int speed;
            if (fields.Length < 5 || !int.TryParse(fields[0], out channel) || !int.TryParse(fields[3], out speed)
                || !Enum.IsDefined(typeof(EM_EVENT_IVS_TYPE), fields[1].Trim()))
            {
                return;
            }
            byte[] picture;
            try
            {
                picture = File.ReadAllBytes(fields[4].Trim());
            }
            catch (Exception)
            {
                return;
            }

            EM_EVENT_IVS_TYPE type = (EM_EVENT_IVS_TYPE)Enum.Parse(typeof(EM_EVENT_IVS_TYPE), fields[1].Trim());
            IntPtr info = EventInfoToPtr(type, fields[2], speed);
            IntPtr buffer = Marshal.AllocHGlobal(picture.Length);
            try
            {
                Marshal.Copy(picture, 0, buffer, picture.Length);
                foreach (KeyValuePair<IntPtr, Subscription> kvp in m_SubscriptionDic)
                {
                    Subscription sub = kvp.Value;
                    if (sub.LoginID == lLoginID && sub.Channel == channel
                        && (sub.AlarmType == (uint)EM_EVENT_IVS_TYPE.ALL || sub.AlarmType == (uint)type))
                    {
                        sub.CallBack(kvp.Key, (uint)type, info, buffer, (uint)picture.Length, sub.User,
                            Interlocked.Increment(ref m_Sequence), IntPtr.Zero);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(info);
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Puts NET_DEV_EVENT_&lt;TYPE&gt;_INFO into unmanaged memory, with the time now, the plate
        /// and, where the struct has it, the speed; IntPtr.Zero for a type without a struct.
        /// </summary>
        private static IntPtr EventInfoToPtr(EM_EVENT_IVS_TYPE type, string plate, int speed)
        {
            Type infoType = typeof(NETClient).Assembly.GetType($"NetSDKCS.NET_DEV_EVENT_{type}_INFO");
            if (infoType == null)
            {
                return IntPtr.Zero;
            }

            DateTime now = DateTime.Now;
            NET_TIME_EX time = new NET_TIME_EX();
            time.dwYear = (uint)now.Year;
            time.dwMonth = (uint)now.Month;
            time.dwDay = (uint)now.Day;
            time.dwHour = (uint)now.Hour;
            time.dwMinute = (uint)now.Minute;
            time.dwSecond = (uint)now.Second;
            time.dwMillisecond = (uint)now.Millisecond;

            NET_MSG_OBJECT obj = new NET_MSG_OBJECT();
            obj.szText = new byte[PLATE_SIZE];
            byte[] text = Encoding.Default.GetBytes(plate);
            Array.Copy(text, obj.szText, Math.Min(text.Length, PLATE_SIZE - 1));

            object info = Activator.CreateInstance(infoType);
            infoType.GetField("UTC").SetValue(info, time);
            infoType.GetField("stuObject").SetValue(info, obj);
            infoType.GetField("nSpeed")?.SetValue(info, speed);
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(infoType));
            Marshal.StructureToPtr(info, ptr, false);
            return ptr;
        }
    }
}

/*
 * A WPF window that logs into a list of network devices, subscribes every channel of each one to
 * picture-bearing traffic events, and saves the pictures and event rows to disk. Devices go into
 * the waiting list by hand or by import. Start runs a background task that logs in each waiting
 * device, registers it in m_DeviceDic under its login handle, and calls SubDeviceEvent, which
 * subscribes each channel and maps the returned handle to the channel number. The SDK callback
 * copies each event into m_EventMsgQueue, and the ProcessEvent thread drains it, saves the picture
 * and posts a row to the UI through the Dispatcher. Stop ends processing, unsubscribes and logs
 * out every registered device, then resets the lists and buttons.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Helper;
using NetSDKCS;

namespace RealLoadPicDemo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both delegates are held in fields so they stay referenced for as long as the native SDK
        /// may call back through them; a delegate created inline could be garbage-collected while
        /// native code still holds its pointer.
        /// </summary>
        private fAnalyzerDataCallBack m_analyzerDataCallBack;
        private fHaveReConnectCallBack m_ReConnectCallBack;

       
        /// <summary>
        /// A new source is created on each Start and each retry, and Stop cancels whichever one is
        /// current.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        private TaskFactory m_TaskFactory;
        /// <summary>
        /// Set to true by the login loops or SubDeviceEvent when they see cancellation. Stop polls
        /// it to know the loop has quit, and a true value keeps UpdateBtn from being posted.
        /// </summary>
        private bool m_IsCancel;
        /// <summary>
        /// Holds the most recent login-and-subscribe task; Stop reads its Status to decide whether
        /// it must cancel and wait.
        /// </summary>
        private Task m_SubEventTask;
        private Task m_StopTask;

        /// <summary>
        /// The waiting list is the configured device set and survives a Stop. Connected and failed
        /// lists mirror their listboxes and are deduplicated by IP. The fourth list is a snapshot
        /// of failed devices taken for a retry.
        /// </summary>
        private List<Device> m_WaitDeviceList = new List<Device>();
        private List<Device> m_ConnectedDeviceList = new List<Device>();
        private List<Device> m_FailedDeviceList = new List<Device>();
        private List<Device> m_FailedToWaitList = new List<Device>();
        /// <summary>
        /// Keyed by login handle. ProcessEvent indexes it with msg.LoginID, which works because the
        /// login handle is passed as the user value to RealLoadPicture and comes back as dwUser in
        /// the callback.
        /// </summary>
        public ConcurrentDictionary<IntPtr, Device> m_DeviceDic = new ConcurrentDictionary<IntPtr, Device>();

        /// <summary>
        /// Both counters start at 1 and number the rows. eventCount is advanced only on the
        /// processing thread and errorCount only on the UI thread, because UpdateError is always
        /// reached through the Dispatcher.
        /// </summary>
        private int eventCount = 1;
        private int errorCount = 1;

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the tick handler may touch controls
        /// directly.
        /// </summary>
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Handoff between the SDK callback threads, which enqueue, and the single ProcessEvent
        /// thread, which dequeues.
        /// </summary>
        private ConcurrentQueue<EventMsg> m_EventMsgQueue = new ConcurrentQueue<EventMsg>();

        /// <summary>
        /// These collections are shown by resetting the list views' ItemsSource rather than through
        /// a binding declared elsewhere.
        /// </summary>
        private ObservableCollection<ErrorInfo> ErrorList { get; set; }

        private ObservableCollection<EventMessagInfo> EventMessageInfoList { get; set; }

        private ObservableCollection<PerformanceInfo> PerformanceList { get; set; }

        /// <summary>
        /// A new thread is created on each Start and aborted by Stop.
        /// </summary>
        private Thread processEventThread;

        public MainWindow()
        {
            InitializeComponent();

            // Setup is deferred to Loaded so that the controls it reads and writes already exist.
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LogHelper.WriteWithMethod("Enter");
            towait_btn.IsEnabled = false;
            // Each header is a resource format string filled with the listbox count; the same
            // pattern recurs wherever a list changes.
            wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
            connected_header.Header = string.Format((string)App.Current.Resources["ID_CONNECTED"], connected_listbox.Items.Count);
            failed_header.Header = string.Format((string)App.Current.Resources["ID_FAILED"], faild_listbox.Items.Count);

            m_analyzerDataCallBack = new fAnalyzerDataCallBack(AnalyzerDataCallBack);
            m_ReConnectCallBack = new fHaveReConnectCallBack(ReConnectCallBack);

            // Automatic reconnect is registered once per window, with no user value, so
            // ReConnectCallBack has to find the device by login handle itself.
            NETClient.SetAutoReconnect(m_ReConnectCallBack, IntPtr.Zero);

            // The three collections are created here and not in the constructor, so they are null
            // until the window has loaded.
            ErrorList = new ObservableCollection<ErrorInfo>();
            EventMessageInfoList = new ObservableCollection<EventMessagInfo>();
            PerformanceList = new ObservableCollection<PerformanceInfo>();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // A 1000 ms interval gives one performance row per second. The timer is only started
            // by Start_Clicked and stopped by Stop_Clicked.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Runs on an SDK thread and does no UI work. It turns the native event into a managed
        /// EventMsg by copying the structure and the picture bytes, enqueues it for ProcessEvent,
        /// and returns 0.
        /// </summary>
        private int AnalyzerDataCallBack(IntPtr lAnalyzerHandle, uint dwAlarmType, IntPtr pAlarmInfo, IntPtr pBuffer, uint dwBufSize, IntPtr dwUser, int nSequence, IntPtr reserved)
        {
            LogHelper.WriteWithMethod("Enter");

            EventMsg msg = new EventMsg();
            // dwUser carries the login handle that SubDeviceEvent passed to RealLoadPicture, which
            // is what lets ProcessEvent find the device.
            msg.LoginID = dwUser;
            msg.AnalysisHandle = lAnalyzerHandle;
            msg.AlarmType = (EM_EVENT_IVS_TYPE)dwAlarmType;
            // PtrToObj returns null for any event type it does not map; such messages still reach
            // the queue and end in ProcessEvent's default branch.
            msg.AlarmInfo = PtrToObj(pAlarmInfo, dwAlarmType);

            // The picture is copied whole. A dwBufSize of 150000 gives a 150000-byte array, and
            // the cast to int is what Marshal.Copy takes as its length.
            byte[] data = new byte[dwBufSize];
            Marshal.Copy(pBuffer, data, 0, (int)dwBufSize);
            msg.AlarmBuffer = data;
            msg.BufferSize = dwBufSize;
            m_EventMsgQueue.Enqueue(msg);

            LogHelper.WriteWithMethod("Leave");
            return 0;
        }

        /// <summary>
        /// Called on an SDK thread after the SDK re-establishes a login. It first posts the status
        /// change to the UI by IP, then subscribes the device's channels again through
        /// SubDeviceEvent.
        /// </summary>
        private void ReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, Int32 nDVRPort, IntPtr dwUser)
        {
            LogHelper.WriteWithMethod("Enter");

            string IP = Marshal.PtrToStringAnsi(pchDVRIP);
            // pchDVRIP is read as an ANSI string; UI changes must go through the Dispatcher
            // because this is not the UI thread.
            Dispatcher.BeginInvoke(new Action<string>(UpdateReConnectUI), IP);

            Device dev = null;
            // A login handle that is not in m_DeviceDic, for example after Stop has cleared it,
            // leaves dev null and no channels are subscribed.
            m_DeviceDic.TryGetValue(lLoginID, out dev);
            if (dev != null)
            {
                // The token is a fresh one that nothing cancels, so this resubscription always
                // runs through every channel. New handles are added to the existing ChannelDic.
                SubDeviceEvent(dev, new CancellationToken());
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Marks the first connected device whose IP matches as online; Refresh redraws the listbox
        /// so the changed status is shown.
        /// </summary>
        private void UpdateReConnectUI(string ip)
        {
            LogHelper.WriteWithMethod("Enter");
            foreach (var item in connected_listbox.Items)
            {
                Device dev = item as Device;
                if (dev.IP == ip)
                {
                    dev.DeviceStatus = Status.OnLine;
                    connected_listbox.Items.Refresh();
                    break;
                }
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// 端口框输入控制
        /// </summary>
        private void Port_Input(object sender, TextCompositionEventArgs e)
        {
            // e.Text holds only the newly typed text, not the whole box. Typing "8" converts and
            // is let through. "-" or "a" throws, and Handled = true drops the keystroke. The range
            // is not checked here; CheckDeviceInfo does that.
            LogHelper.WriteWithMethod("Enter");
            try
            {
                Convert.ToUInt32(e.Text);
                e.Handled = false;
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex);
                e.Handled = true;
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// 添加设备
        /// </summary>
        private void AddDevice_Clicked(object sender, RoutedEventArgs e)
        {
            LogHelper.WriteWithMethod("Enter");

            // CheckDeviceInfo shows its own message, so a failed check simply returns.
            bool result = CheckDeviceInfo();
            if (!result)
            {
                return;
            }

            //判断设备是否已存在

            Device waitDev = m_WaitDeviceList.Find(p => p.IP == ip_tb.Text.Trim());
            // The duplicate check compares only the trimmed IP, so the same IP with a different
            // port is refused as well.
            if (waitDev != null)
            {
                MessageBox.Show(this, (string)App.Current.Resources["ID_IP_ERROR1"]);
                return;
            }

            try
            {
                // Convert.ToUInt16 accepts 0 to 65535. Text such as "70000" throws
                // OverflowException and shows ID_PORT_ERROR1.
                UInt16 port = Convert.ToUInt16(port_tb.Text.Trim());
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex);
                MessageBox.Show(this, (string)App.Current.Resources["ID_PORT_ERROR1"]);
                return;
            }

            // The password is stored untrimmed while the other fields are trimmed. Status stays
            // UnKnow until a login attempt.
            Device dev = new Device();
            dev.IP = ip_tb.Text.Trim();
            dev.Port = Convert.ToUInt16(port_tb.Text.Trim());
            dev.UserName = username_tb.Text.Trim();
            dev.Password = password_tb.Password;
            dev.DeviceStatus = Status.UnKnow;
            // The list and the listbox are kept in step; later code iterates the list but shows
            // the listbox.
            m_WaitDeviceList.Add(dev);
            wait_listbox.Items.Add(dev);
            wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Checks run in a fixed order (IP present, port present, port parses, username present),
        /// and only the first failure is reported. An empty password passes.
        /// </summary>
        private bool CheckDeviceInfo()
        {
            LogHelper.WriteWithMethod("Enter");
            // Whitespace-only text counts as empty because it is trimmed first.
            if (ip_tb.Text.Trim() == "" || ip_tb.Text == null)
            {
                MessageBox.Show(this, (string)App.Current.Resources["ID_IP_ERROR"]);
                return false;
            }

            if (port_tb.Text.Trim() == "" || port_tb.Text == null)
            {
                MessageBox.Show(this, (string)App.Current.Resources["ID_PORT_ERROR"]);
                return false;
            }

            try
            {
                UInt16 port = Convert.ToUInt16(port_tb.Text.Trim());
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex);
                MessageBox.Show(this, (string)App.Current.Resources["ID_PORT_ERROR1"]);
                return false;
            }

            if (username_tb.Text.Trim() == "" || username_tb.Text == null)
            {
                MessageBox.Show(this, (string)App.Current.Resources["ID_USERNAME_ERROR"]);
                return false;
            }

            LogHelper.WriteWithMethod("Leave");
            return true;
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        private void DelDevice_Clicked(object sender, RoutedEventArgs e)
        {
            LogHelper.WriteWithMethod("Enter");
            // With nothing selected there is nothing to remove. Deleting is possible only from the
            // waiting list, whose button is disabled while a run is active.
            if (wait_listbox.SelectedItem == null)
            {
                LogHelper.WriteWithMethod("Leave null");
                return;
            }

            // The device is removed from both the backing list and the listbox so that a later
            // Start will not log in to it.
            m_WaitDeviceList.Remove((Device)wait_listbox.SelectedItem);
            wait_listbox.Items.Remove(wait_listbox.SelectedItem);
            wait_listbox.SelectedItem = null;
            wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// 开始订阅
        /// </summary>
        private void Start_Clicked(object sender, RoutedEventArgs e)
        {
            // Starts a run. A background task logs in and subscribes each waiting device, a new
            // thread drains the event queue, and the one-second timer begins sampling the queue
            // depth.
            LogHelper.WriteWithMethod("Enter");
            m_IsCancel = false;

            // With no devices the method returns before any button is disabled, so the UI stays
            // usable.
            if (m_WaitDeviceList.Count == 0)
            {
                LogHelper.WriteWithMethod("Leave");
                return;
            }
            // These buttons stay disabled until UpdateUI re-enables them after Stop. This is also
            // what stops the UI thread from changing m_WaitDeviceList while the task iterates it.
            add_device_bt.IsEnabled = false;
            del_device_bt.IsEnabled = false;
            start_bt.IsEnabled = false;
            import_bt.IsEnabled = false;
            export_bt.IsEnabled = false;


            m_CancellationTokenSource = new CancellationTokenSource();
            m_TaskFactory = new TaskFactory(m_CancellationTokenSource.Token);
            // The factory is passed as the task state and cast back inside the lambda to obtain
            // its token.
            m_SubEventTask = m_TaskFactory.StartNew(f =>
            {
                LogHelper.WriteWithMethod("Enter");
                CancellationToken ct = (f as TaskFactory).CancellationToken;
                foreach (Device dev in m_WaitDeviceList)
                {
                    try
                    {

                        // Cancellation is checked before each login, so Stop interrupts the loop
                        // between devices and never in the middle of a login.
                        if (ct.IsCancellationRequested)
                        {
                            m_IsCancel = true;
                            LogHelper.WriteWithMethod("cancel");
                            break;
                        }
                        NET_DEVICEINFO_Ex devinfo = new NET_DEVICEINFO_Ex();
                        
                        // A failed login surfaces as an exception, which the catch below turns
                        // into an error row and a failed-list entry.
                        IntPtr loginId = NETClient.Login(dev.IP, dev.Port, dev.UserName, dev.Password,
                            EM_LOGIN_SPAC_CAP_TYPE.TCP,IntPtr.Zero,
                            ref devinfo);
                        dev.LoginID = loginId;
                        dev.DeviceStatus = Status.OnLine;
                        // nChanNum sets how many channels SubDeviceEvent will subscribe; a fresh
                        // ChannelDic drops any handles left from a previous run.
                        dev.ChannelCount = devinfo.nChanNum;
                        dev.ChannelDic = new ConcurrentDictionary<IntPtr, int>();
                        // UpdateWaitUI removes the device from the waiting listbox only. The
                        // device stays in m_WaitDeviceList, so UpdateUI can restore it after Stop.
                        Dispatcher.BeginInvoke(new Action<Device>(UpdateWaitUI), dev);
                        Dispatcher.BeginInvoke(new Action<Device>(UpdateConnectedUI), dev);
                        // The snapshot is taken before subscribing. TryUpdate below replaces the
                        // stored entry only when it still compares equal to this copy under
                        // Device's own equality.
                        Device oldDev = Device.Copy(dev);
                        // The device is registered before its channels are subscribed so that
                        // ProcessEvent can resolve msg.LoginID as soon as events start arriving. A
                        // duplicate handle is only logged.
                        bool IsSuccess = m_DeviceDic.TryAdd(loginId, dev);
                        if (!IsSuccess)
                        {
                            LogHelper.WriteWithMethod(loginId.ToString());
                        }
                        // If cancellation arrives here, the device is already logged in and in
                        // m_DeviceDic, so Stop will still log it out.
                        if (ct.IsCancellationRequested)
                        {
                            m_IsCancel = true;
                            LogHelper.WriteWithMethod("cancel");
                            break;
                        }
                        SubDeviceEvent(dev, ct);

                        m_DeviceDic.TryUpdate(loginId, dev, oldDev);
                    }
                    catch (Exception ex)
                    {
                        // Only SDK exceptions move the device to the failed list and add an error
                        // row. Any other exception is just logged, and the device is left out of
                        // every list shown in the UI.
                        if (ex is NETClientExcetion)
                        {
                            Dispatcher.BeginInvoke(new Action<Device>(UpdateWaitUI), dev);
                            Dispatcher.BeginInvoke(new Action<NETClientExcetion, string, string, string>(UpdateError), ex as NETClientExcetion, "Login", dev.IP,null);
                            Dispatcher.BeginInvoke(new Action<Device>(UpdateConnectFailedUI), dev);
                        }
                        else
                        {
                            LogHelper.WriteException(ex);
                        }

                    }
                }

                // UpdateBtn is posted only when the loop ran to its end; a cancelled run leaves
                // the retry button to UpdateUI.
                if (m_IsCancel == false)
                {
                    Dispatcher.BeginInvoke(new Action(UpdateBtn), null);
                }
                LogHelper.WriteWithMethod("Leave");
            }, m_TaskFactory, m_CancellationTokenSource.Token);

            // 添加处理事件的线程
            ThreadStart start = ProcessEvent;
            // The thread is a background thread, so it does not keep the process alive after the
            // window closes.
            processEventThread = new Thread(start);
            processEventThread.IsBackground = true;
            processEventThread.Start();

            // Performance rows from an earlier run are discarded without being saved.
            PerformanceList.Clear();
            dispatcherTimer.Start();
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Runs on the UI thread. It enables the retry button when any login failed, and because it
        /// is queued after the loop's UpdateConnectFailedUI calls, the failed list is already
        /// filled when it runs.
        /// </summary>
        private void UpdateBtn()
        {
            LogHelper.WriteWithMethod("Enter");
            if (m_FailedDeviceList.Count > 0)
            {
                towait_btn.IsEnabled = true;
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Once a second it saves and clears the rows if there are too many, then appends one row
        /// holding the current queue length, which shows how far ProcessEvent lags behind the
        /// callbacks.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // 新增保存信息到本地功能
            SavePerformance();

            DateTime time = DateTime.Now;
            PerformanceInfo info = new PerformanceInfo();
            info.Time = time.ToString("yyyy-MM-dd HH:mm:ss");
            info.Count = m_EventMsgQueue.Count.ToString();
            this.PerformanceList.Add(info);
            // Setting ItemsSource to null and back forces the list view to show the new row.
            performance_listView.ItemsSource = null;
            performance_listView.ItemsSource = PerformanceList;
        }

        /// <summary>
        /// Rows are flushed only once there are more than 2000. Row 2001 is added on tick 2001. On
        /// the next tick all 2001 rows are written and cleared, and that tick's row starts the new
        /// list, so a file appears about every 2001 seconds.
        /// </summary>
        private void SavePerformance()
        {
            // 大于 2000 条数据保存到本地
            if (PerformanceList.Count > 2000)
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                path += "SavePerformance";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // The file name has a resolution of one second; a second save within the same
                // second would overwrite the first under FileMode.Create.
                path += "\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                var fs = new FileStream(path, FileMode.Create);
                var sw = new StreamWriter(fs);
                try
                {
                    foreach (PerformanceInfo info in PerformanceList)
                    {
                        sw.WriteLine($"Time:{info.Time},Count:{info.Count}");
                    }

                    sw.Flush();
                    sw.Close();
                }
                finally
                {
                    sw?.Dispose();
                }

                // 清空集合
                PerformanceList.Clear();

                // 界面也清空数据
                performance_listView.ItemsSource = null;
                performance_listView.Items.Refresh();
            }
        }

        /// <summary>
        /// 订阅事件智能分析图片
        /// </summary>
        /// <param name="dev">设备</param>
        /// <param name="ct">任务状态</param>
        private void SubDeviceEvent(Device dev, CancellationToken ct)
        {
            // Subscribes channels 0 to ChannelCount - 1 of a logged-in device to all event types,
            // with pictures, and records each returned handle against its channel number. A
            // channel that fails is reported and skipped, so the remaining channels still get
            // subscribed.
            LogHelper.WriteWithMethod("Enter");
            if (dev == null)
            {
                LogHelper.WriteWithMethod("Leave");
                return;
            }

            // With ChannelCount 4, channels 0, 1, 2 and 3 are subscribed. With 0, the loop does
            // nothing.
            for (int i = 0; i < dev.ChannelCount; i++)
            {
                if (ct.IsCancellationRequested)
                {
                    m_IsCancel = true;
                    LogHelper.WriteWithMethod("cancel");
                    break;
                }

                try
                {
                    // The login handle is passed as the user value so that AnalyzerDataCallBack
                    // can put it in msg.LoginID.
                    IntPtr AnalysisHandle = NETClient.RealLoadPicture(dev.LoginID, i, (uint)EM_EVENT_IVS_TYPE.ALL, true,
                        m_analyzerDataCallBack,
                        dev.LoginID, IntPtr.Zero);

                    // ProcessEvent reads the channel number back from this handle, and Stop walks
                    // these handles to unsubscribe. A handle that is already present is only
                    // logged, with its channel number.
                    bool IsSuccess = dev.ChannelDic.TryAdd(AnalysisHandle, i);
                    if (!IsSuccess)
                    {
                        LogHelper.WriteWithMethod(i.ToString());
                    }
                }
                catch (Exception ex)
                {
                    if (ex is NETClientExcetion)
                    {
                        Dispatcher.BeginInvoke(new Action<NETClientExcetion, string, string, string>(UpdateError), ex as NETClientExcetion, "RealLoadPicture", dev.IP,i.ToString());
                    }
                    else
                    {
                        LogHelper.WriteException(ex);
                    }
                }
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Called on the UI thread. It removes the device from the waiting listbox only, leaving
        /// m_WaitDeviceList intact.
        /// </summary>
        private void UpdateWaitUI(Device dev)
        {
            LogHelper.WriteWithMethod("Enter");
            wait_listbox.Items.Remove(dev);
            wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);

            LogHelper.WriteWithMethod("Leave");
        }

        private void UpdateConnectedUI(Device dev)
        {
            LogHelper.WriteWithMethod("Enter");
            // Deduplicated by IP, so a device that is logged in again by a retry does not appear
            // twice.
            Device connectDev = m_ConnectedDeviceList.Find(p => p.IP == dev.IP);
            if (connectDev == null)
            {
                m_ConnectedDeviceList.Add(dev);
                connected_listbox.Items.Add(dev);
                connected_header.Header = string.Format((string)App.Current.Resources["ID_CONNECTED"], connected_listbox.Items.Count);
            }
            LogHelper.WriteWithMethod("Leave");
        }

        private void UpdateConnectFailedUI(Device dev)
        {
            LogHelper.WriteWithMethod("Enter");
            // Deduplicated by IP in the same way as the connected list.
            Device failDev = m_FailedDeviceList.Find(p => p.IP == dev.IP);
            if (failDev == null)
            {
                m_FailedDeviceList.Add(dev);
                faild_listbox.Items.Add(dev);
                failed_header.Header = string.Format((string)App.Current.Resources["ID_FAILED"], faild_listbox.Items.Count);
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Always called through the Dispatcher, so ErrorList and errorCount are only touched on
        /// the UI thread. The channel is null for login and logout errors.
        /// </summary>
        private void UpdateError(NETClientExcetion ex, string type,string ip,string channel)
        {
            LogHelper.WriteWithMethod("Enter");
            ErrorInfo info = new ErrorInfo();
            info.ID = (errorCount++).ToString();
            info.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            info.IP = ip;
            info.ChannelNumber = channel;
            info.ErrorType = type;
            // The error code is shown in hexadecimal; a code of 23 appears as "17".
            info.ErrorCode = ex.ErrorCode.ToString("X");
            info.ErrorMessage = ex.Message;
            ErrorList.Add(info);
            error_listView.ItemsSource = null; // 必须刷新，否则ui上不会显示数据
            error_listView.ItemsSource = ErrorList;
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// 处理订阅到的事件
        /// </summary>
        private void ProcessEvent()
        {
            // Runs until Stop aborts the thread. It sleeps 20 ms before every attempt, even after
            // handling a message, which caps throughput at about 50 events a second; anything
            // faster builds up in the queue and shows in the performance rows.
            while (true)
            {
                Thread.Sleep(20);
                if (m_EventMsgQueue.Count == 0)
                {
                    continue;
                }
                try
                {
                    EventMsg msg = null;
                    // This thread is the only consumer, so a non-zero Count normally means
                    // TryDequeue succeeds; the null check still covers a failed dequeue.
                    m_EventMsgQueue.TryDequeue(out msg);
                    if (msg == null)
                    {
                        continue;
                    }

                    EventMessagInfo info = null;

                    // Each handled type follows one pattern. It casts AlarmInfo to the structure
                    // PtrToObj produced for that type, resolves the IP by login handle and the
                    // channel by analysis handle, saves the picture under the event's own time,
                    // and builds a row. A handle missing from either dictionary throws, and the
                    // catch below logs it and drops the message.
                    switch (msg.AlarmType)
                    {
                        case EM_EVENT_IVS_TYPE.TRAFFIC_RUNREDLIGHT:
                            {
                                NET_DEV_EVENT_TRAFFIC_RUNREDLIGHT_INFO runredlightInfo = (NET_DEV_EVENT_TRAFFIC_RUNREDLIGHT_INFO)msg.AlarmInfo;
                                // m_DeviceDic is cleared by Stop, and messages left in the queue
                                // are not removed, so those messages fail this lookup when a later
                                // run processes them.
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, runredlightInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = runredlightInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_RUNREDLIGHT"];
                                // The plate text comes from the event's object structure; an empty
                                // plate shows as ID_UNKNOW.
                                info.Message = string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(runredlightInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFICJUNCTION:
                            {
                                NET_DEV_EVENT_TRAFFICJUNCTION_INFO junctionInfo = (NET_DEV_EVENT_TRAFFICJUNCTION_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, junctionInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = junctionInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_JUNCTION"];
                                // Same steps as the red-light case, with its own type label.
                                info.Message = string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(junctionInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFICGATE:
                            {
                                NET_DEV_EVENT_TRAFFICGATE_INFO gateInfo = (NET_DEV_EVENT_TRAFFICGATE_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, gateInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = gateInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_GATE"];
                                // Same steps as the red-light case, with the gate label.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(gateInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_TURNLEFT:
                            {
                                NET_DEV_EVENT_TRAFFIC_TURNLEFT_INFO leftInfo = (NET_DEV_EVENT_TRAFFIC_TURNLEFT_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, leftInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = leftInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_TURNLEFT"];
                                // Same steps as the red-light case, with the left-turn label.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(leftInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_TURNRIGHT:
                            {
                                NET_DEV_EVENT_TRAFFIC_TURNRIGHT_INFO rightInfo =
                                    (NET_DEV_EVENT_TRAFFIC_TURNRIGHT_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, rightInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = rightInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_TURNRIGHT"];
                                // Same steps as the red-light case, with the right-turn label.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(rightInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_OVERSPEED:
                            {
                                NET_DEV_EVENT_TRAFFIC_OVERSPEED_INFO overspeedInfo = (NET_DEV_EVENT_TRAFFIC_OVERSPEED_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, overspeedInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = overspeedInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_OVERSPEED"];
                                // Speed events use a second format string that takes the measured
                                // speed as a second argument after the plate.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER_SPEED"], GetPlateNumber(overspeedInfo.stuObject), overspeedInfo.nSpeed);
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_UNDERSPEED:
                            {
                                NET_DEV_EVENT_TRAFFIC_UNDERSPEED_INFO underspeedInfo = (NET_DEV_EVENT_TRAFFIC_UNDERSPEED_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, underspeedInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = underspeedInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_UNDERSPEED"];
                                // Same speed format as the overspeed case.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER_SPEED"], GetPlateNumber(underspeedInfo.stuObject), underspeedInfo.nSpeed);
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_MANUALSNAP:
                            {
                                NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO manualInfo = (NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, manualInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = manualInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_MANUALSNAP"];
                                // Manual snapshots use the plain plate format.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(manualInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_PARKINGSPACEPARKING:
                            {
                                NET_DEV_EVENT_TRAFFIC_PARKINGSPACEPARKING_INFO parkingInfo = (NET_DEV_EVENT_TRAFFIC_PARKINGSPACEPARKING_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, parkingInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = parkingInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_PARKINGSPACE"];
                                // Parking-space occupied events use the plain plate format.
                                info.Message =
                                    string.Format((string)App.Current.Resources["ID_EVENT_PLATENUMBER"], GetPlateNumber(parkingInfo.stuObject));
                            }
                            break;
                        case EM_EVENT_IVS_TYPE.TRAFFIC_PARKINGSPACENOPARKING:
                            {
                                NET_DEV_EVENT_TRAFFIC_PARKINGSPACENOPARKING_INFO noParkingInfo =
                                    (NET_DEV_EVENT_TRAFFIC_PARKINGSPACENOPARKING_INFO)msg.AlarmInfo;
                                string IP = m_DeviceDic[msg.LoginID].IP;
                                int channel = m_DeviceDic[msg.LoginID].ChannelDic[msg.AnalysisHandle];
                                SavePicture(channel, IP, msg.AlarmBuffer, noParkingInfo.UTC);

                                info = new EventMessagInfo();
                                info.ID = eventCount++.ToString();
                                info.Time = noParkingInfo.UTC.ToString();
                                info.IP = IP;
                                info.Channel = channel.ToString();
                                info.Type = (string)App.Current.Resources["ID_EVENT_PARKINGSPACENO"];
                                // This event type gets an empty message, with no plate lookup.
                                info.Message = "";
                            }
                            break;
                        // Types not handled above, including every type PtrToObj leaves null, are
                        // only logged by name, and no row is made.
                        default:
                            {
                                LogHelper.WriteWithMethod(Enum.GetName(typeof(EM_EVENT_IVS_TYPE), msg.AlarmType));
                            }
                            break;
                    }
                    if (info != null)
                    {
                        // SaveInfo is queued before the row is added. At 2001 stored rows, the
                        // next event writes and clears those 2001, and the new row then starts an
                        // empty list.
                        Dispatcher.BeginInvoke(new Action(SaveInfo), null);
                        Dispatcher.BeginInvoke(new Action<EventMessagInfo>(UpdateMessageUI), info);
                    }
                }
                catch (Exception e)
                {
                    // Any failure, whether a lookup, a cast or something else, is logged and the
                    // loop moves on to the next message.
                    LogHelper.WriteException(e);
                }
            }

        }

        /// <summary>
        /// 保存信息到本地
        /// </summary>
        private void SaveInfo()
        {
            // Uses the same more-than-2000 threshold and second-resolution file name as
            // SavePerformance. Each row becomes one comma-separated line.
            if (EventMessageInfoList.Count > 2000)
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                path += "SaveEventInfo";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path += "\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                var fs = new FileStream(path, FileMode.Create);
                var sw = new StreamWriter(fs);
                try
                {
                    foreach (EventMessagInfo info in EventMessageInfoList)
                    {
                        sw.WriteLine(
                            $"ID:{info.ID},Time:{info.Time},IP:{info.IP},Channel:{info.Channel},AlarmType:{info.Type},Message:{info.Message}");
                    }

                    sw.Flush();
                    sw.Close();
                }
                finally
                {
                    sw?.Dispose();
                }

                EventMessageInfoList.Clear();
                // The view is detached so the cleared rows disappear. The next UpdateMessageUI
                // reattaches the list.
                event_listview.ItemsSource = null; // 刷新界面之前先赋值为空
                event_listview.Items.Refresh();
            }
        }

        /// <summary>
        /// Maps the native event structure to a boxed managed structure for the ten traffic types
        /// that ProcessEvent handles and returns null for any other type. The two switches have to
        /// list the same types: a type cast in ProcessEvent but missing here would reach the cast
        /// with null and fail.
        /// </summary>
        private object PtrToObj(IntPtr source, uint dwAlarmType)
        {
            object objAlarmInfo = null;

            switch ((EM_EVENT_IVS_TYPE)dwAlarmType)
            {
                case EM_EVENT_IVS_TYPE.TRAFFIC_RUNREDLIGHT:
                    {
                        // PtrToStructure copies the native memory into a new managed object, so
                        // the result is still valid after the callback returns.
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_RUNREDLIGHT_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFICJUNCTION:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFICJUNCTION_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFICGATE:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFICGATE_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_TURNLEFT:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_TURNLEFT_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_TURNRIGHT:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_TURNRIGHT_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_OVERSPEED:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_OVERSPEED_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_UNDERSPEED:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_UNDERSPEED_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_MANUALSNAP:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_PARKINGSPACEPARKING:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_PARKINGSPACEPARKING_INFO));
                        break;
                    }
                case EM_EVENT_IVS_TYPE.TRAFFIC_PARKINGSPACENOPARKING:
                    {
                        objAlarmInfo = Marshal.PtrToStructure(source, typeof(NET_DEV_EVENT_TRAFFIC_PARKINGSPACENOPARKING_INFO));
                        break;
                    }
            }

            return objAlarmInfo;
        }

        /// <summary>
        /// 保存图片
        /// </summary>
        /// <param name="devChannel">通道</param>
        /// <param name="ip">ip</param>
        /// <param name="data">图片内容</param>
        /// <param name="UTC">抓图时间</param>
        private void SavePicture(int devChannel, string ip, byte[] data, NET_TIME_EX UTC)
        {
            // Writes one picture to Capture\<ip>\ under the application directory, named from the
            // event time and channel. Any failure is logged and swallowed, so the event row is
            // still shown without its picture.
            LogHelper.WriteWithMethod("Enter");
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                path += @"Capture\";

                // Each device IP gets its own folder, which is created on first use.
                string devPath = path + ip;
                if (!Directory.Exists(devPath))
                {
                    Directory.CreateDirectory(devPath);
                }

                // Each time field is zero-padded. Month 3 gives "03", millisecond 45 gives "045",
                // and channel 2 ends the name in "--2.jpg". Two pictures from the same channel in
                // the same millisecond therefore get the same name.
                string fileName = $"{UTC.dwYear.ToString("D4")}-" +
                                  $"{UTC.dwMonth.ToString("D2")}-" +
                                  $"{UTC.dwDay.ToString("D2")}-" +
                                  $"{UTC.dwHour.ToString("D2")}-" +
                                  $"{UTC.dwMinute.ToString("D2")}-" +
                                  $"{UTC.dwSecond.ToString("D2")}-" +
                                  $"{UTC.dwMillisecond.ToString("D3")}--" +
                                  $"{devChannel}" + ".jpg";
                string FileDir = devPath + "\\" + fileName;

                // Create truncates, so a picture that lands on an existing name replaces it whole.
                FileStream fs = new FileStream(FileDir, FileMode.Create);
                try
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                    fs.Dispose();
                }
                finally
                {
                    fs?.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex);
            }

            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// 获得车牌信息
        /// </summary>
        /// <param name="stuObject"></param>
        /// <returns></returns>
        private string GetPlateNumber(NET_MSG_OBJECT stuObject)
        {
            // Decodes szText with the system default code page and keeps the text before the first
            // NUL. "ABC\0\0" gives "ABC". A buffer that starts with NUL gives an empty first
            // segment, which maps to the ID_UNKNOW resource. Split always returns at least one
            // element, so the result is decided inside the Length check.
            LogHelper.WriteWithMethod("Enter");
            string PlateNumber = Encoding.Default.GetString(stuObject.szText);
            string[] szPlateNumber = PlateNumber.Split(new char[] { '\0' });
            if (szPlateNumber.Length > 0)
            {
                if (szPlateNumber[0] == "")
                {
                    return (string)App.Current.Resources["ID_UNKNOW"];
                }
                return szPlateNumber[0];
            }

            LogHelper.WriteWithMethod("Leave");
            return (string)App.Current.Resources["ID_UNKNOW"];
        }

        /// <summary>
        ///界面上添加新的事件信息
        /// </summary>
        /// <param name="info"></param>
        private void UpdateMessageUI(EventMessagInfo info)
        {
            // Runs on the UI thread through the Dispatcher, so the collection is only changed here
            // and in SaveInfo.
            LogHelper.WriteWithMethod("Enter");
            EventMessageInfoList.Add(info);
            event_listview.ItemsSource = null;
            event_listview.ItemsSource = EventMessageInfoList;
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// 停止订阅
        /// </summary>
        private void Stop_Clicked(object sender, RoutedEventArgs e)
        {
            // Stops the run in order on a thread-pool task. It ends the event-processing thread,
            // cancels the login task and waits for it to quit, then releases every subscription
            // and login through Stop. The UI thread stays free while the SDK calls run.
            LogHelper.WriteWithMethod("Enter");
           

            // Only the stop button is disabled here; UpdateUI re-enables it, together with the
            // rest, after Stop finishes.
            stop_bt.IsEnabled = false;

            dispatcherTimer.Stop();
            m_StopTask = new Task(() =>
            {
                // Processing ends before handles and m_DeviceDic entries are released. Messages
                // still in the queue stay there for the next run.
                processEventThread?.Abort();

                // A task that is not Running, because it has finished or has not started, is
                // neither cancelled nor waited for.
                if (m_SubEventTask?.Status == TaskStatus.Running)
                {
                    m_CancellationTokenSource.Cancel();

                    // Polls every 100 ms until either a loop reports that it saw the cancellation
                    // or the task completes normally.
                    while (true)
                    {
                        if (m_IsCancel)
                        {
                            break;
                        }

                        if (m_SubEventTask.Status == TaskStatus.RanToCompletion)
                        {
                            break;
                        }

                        Thread.Sleep(100);
                    }
                    // Reset so that the next Start or retry does not begin already marked as
                    // cancelled.
                    m_IsCancel = false;
                }

                Stop();
            });
            m_StopTask.Start();
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Runs on the stop task. For each registered device it stops every channel subscription
        /// and then logs out, reporting each SDK failure as an error row and carrying on with the
        /// rest, so one bad device does not keep the others logged in.
        /// </summary>
        private void Stop()
        {
            LogHelper.WriteWithMethod("Enter");
            // Only devices whose login succeeded are in m_DeviceDic, so failed devices need no
            // logout.
            foreach (KeyValuePair<IntPtr, Device> kvpDev in m_DeviceDic)
            {
                IntPtr loginID = kvpDev.Key;
                Device dev = kvpDev.Value;

                foreach (KeyValuePair<IntPtr, int> kvp in dev.ChannelDic)
                {
                    IntPtr AlgHandle = kvp.Key;
                    int channel = kvp.Value;
                    try
                    {
                        NETClient.StopLoadPic(AlgHandle);
                    }
                    catch (Exception ex)
                    {
                        if (ex is NETClientExcetion)
                        {
                            Dispatcher.BeginInvoke(new Action<NETClientExcetion, string, string, string>(UpdateError), ex as NETClientExcetion, "StopLoadPic",dev.IP, channel.ToString());
                        }
                        else
                        {
                            LogHelper.WriteException(ex);
                        }
                    }

                }

                try
                {
                    NETClient.Logout(dev.LoginID);
                }
                catch (Exception ex)
                {
                    if (ex is NETClientExcetion)
                    {
                        Dispatcher.BeginInvoke(new Action<NETClientExcetion, string, string, string>(UpdateError), ex as NETClientExcetion, "Logout", dev.IP,null);
                    }
                    else
                    {
                        LogHelper.WriteException(ex);
                    }

                }

            }
            //断开成功
            m_DeviceDic.Clear();
            Dispatcher.BeginInvoke(new Action(UpdateUI), null);
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Runs on the UI thread after Stop. It empties the connected and failed lists, re-enables
        /// the controls, and rebuilds the waiting listbox from m_WaitDeviceList with each status
        /// reset. Every device that was tried came from that list, so all of them return to
        /// waiting.
        /// </summary>
        private void UpdateUI()
        {
            LogHelper.WriteWithMethod("Enter");
            m_ConnectedDeviceList.Clear();
            connected_listbox.Items.Clear();
            connected_header.Header = string.Format((string)App.Current.Resources["ID_CONNECTED"], connected_listbox.Items.Count);

            m_FailedDeviceList.Clear();
            faild_listbox.Items.Clear();
            failed_header.Header = string.Format((string)App.Current.Resources["ID_FAILED"], faild_listbox.Items.Count);

            add_device_bt.IsEnabled = true;
            del_device_bt.IsEnabled = true;
            start_bt.IsEnabled = true;
            stop_bt.IsEnabled = true;
            import_bt.IsEnabled = true;
            export_bt.IsEnabled = true;
            // The retry button is off again until a new run records a failure.
            towait_btn.IsEnabled = false;
            wait_listbox.Items.Clear();
            foreach (Device dev in m_WaitDeviceList)
            {
                dev.DeviceStatus = Status.UnKnow;
                wait_listbox.Items.Add(dev);
            }

            wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
            LogHelper.WriteWithMethod("Leave");
        }

        private void Import_Clicked(object sender, RoutedEventArgs e)
        {
            LogHelper.WriteWithMethod("Enter");
            // A Windows Forms dialog is used for picking the file.
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // Importing replaces the waiting list; it does not merge into it.
                m_WaitDeviceList.Clear(); // 增加按钮时，应先删除已有数据
                wait_listbox.Items.Clear();
                wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
                // The file is read as UTF-16, matching what Export_Clicked writes.
                using (StreamReader sr = new StreamReader(dialog.FileName, Encoding.Unicode))
                {
                    string str = sr.ReadLine();
                    // DecodeString ignores null, so the final ReadLine at the end of the file is
                    // passed in harmlessly.
                    DecodeString(str);
                    while (str != null)
                    {
                        str = sr.ReadLine();
                        DecodeString(str);
                    }
                }
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Parses one line in the exact format Export_Clicked writes. A line with a missing key or
        /// an unparsable port throws and is logged and skipped. A line whose IP is already waiting
        /// is skipped silently.
        /// </summary>
        private void DecodeString(string str)
        {
            LogHelper.WriteWithMethod("Enter");
            if (str == null)
            {
                LogHelper.WriteWithMethod("Leave");
                return;
            }
            try
            {
                Device dev = new Device();
                dev.IP = str.Substring(3, str.IndexOf(",port=") - 3);
                //判断IP是否已存在
                Device waitDev = m_WaitDeviceList.Find(p => p.IP == dev.IP);
                if (waitDev != null)
                {
                    LogHelper.WriteWithMethod("Leave");
                    return;
                }
                // In the same line ",username=" is at 21, so the port length is 21 - 11 - 6 = 4,
                // giving "8000". Convert.ToUInt16 rejects values above 65535.
                string port = str.Substring(str.IndexOf(",port=") + 6, str.IndexOf(",username=") - str.IndexOf(",port=") - 6);
                dev.Port = Convert.ToUInt16(port);
                dev.UserName = str.Substring(str.IndexOf(",username=") + 10, str.IndexOf(",password=") - str.IndexOf(",username=") - 10);
                // The password is everything after ",password=", so it may itself contain commas.
                dev.Password = str.Substring(str.IndexOf(",password=") + 10);
                dev.DeviceStatus = Status.UnKnow;
                m_WaitDeviceList.Add(dev);
                wait_listbox.Items.Add(dev);
                wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex);
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Writes each waiting device as one UTF-16 line "ip=..,port=..,username=..,password=..",
        /// replacing any existing file; DecodeString reads the same format back.
        /// </summary>
        private void Export_Clicked(object sender, RoutedEventArgs e)
        {
            LogHelper.WriteWithMethod("Enter");
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.FileName = "IP";
            // The filter has an empty description and offers only the *.txt pattern.
            dialog.Filter = "|*.txt";
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                using (StreamWriter sw = new StreamWriter(dialog.FileName, false, Encoding.Unicode))
                {
                    foreach (Device dev in m_WaitDeviceList)
                    {
                        string line = $"ip={dev.IP},port={dev.Port},username={dev.UserName},password={dev.Password}";
                        sw.WriteLine(line);
                    }
                    sw.Flush();
                    sw.Dispose();
                }
            }
            LogHelper.WriteWithMethod("Leave");
        }

        /// <summary>
        /// Moves every failed device back into the waiting listbox and retries just those devices
        /// with the same login-and-subscribe loop as Start. The processing thread and timer from
        /// the current run keep running.
        /// </summary>
        private void ToWait_Click(object sender, RoutedEventArgs e)
        {
            // The failed devices are copied into a separate list because m_FailedDeviceList is
            // cleared below and refilled by UpdateConnectFailedUI while the retry is running.
            m_FailedToWaitList.Clear();
            foreach (Device failerDev in m_FailedDeviceList)
            {
                m_FailedToWaitList.Add(failerDev);
                wait_listbox.Items.Add(failerDev);
                wait_header.Header = string.Format((string)App.Current.Resources["ID_WAITING"], wait_listbox.Items.Count);
            }
            m_FailedDeviceList.Clear();
            faild_listbox.Items.Clear();
            failed_header.Header = string.Format((string)App.Current.Resources["ID_FAILED"], faild_listbox.Items.Count);
            towait_btn.IsEnabled = false;

            // These fields are replaced without cancelling anything. The retry button is only
            // enabled by UpdateBtn, which is posted at the end of the previous loop, so no earlier
            // login task is still running. Stop then acts on the retry task.
            m_CancellationTokenSource = new CancellationTokenSource();
            m_TaskFactory = new TaskFactory(m_CancellationTokenSource.Token);
            m_SubEventTask = m_TaskFactory.StartNew(f =>
            {
                LogHelper.WriteWithMethod("Enter");
                CancellationToken ct = (f as TaskFactory).CancellationToken;
                // Same steps as the loop in Start_Clicked: a device that fails again goes back to
                // the failed list, and a device that succeeds joins the connected list and
                // m_DeviceDic.
                foreach (Device dev in m_FailedToWaitList)
                {
                    try
                    {

                        if (ct.IsCancellationRequested)
                        {
                            m_IsCancel = true;
                            LogHelper.WriteWithMethod("cancel");
                            break;
                        }
                        NET_DEVICEINFO_Ex devinfo = new NET_DEVICEINFO_Ex();

                        IntPtr loginId = NETClient.Login(dev.IP, dev.Port, dev.UserName, dev.Password,
                            EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero,
                             ref devinfo);
                        dev.LoginID = loginId;
                        dev.DeviceStatus = Status.OnLine;
                        dev.ChannelCount = devinfo.nChanNum;
                        dev.ChannelDic = new ConcurrentDictionary<IntPtr, int>();
                        Dispatcher.BeginInvoke(new Action<Device>(UpdateWaitUI), dev);
                        Dispatcher.BeginInvoke(new Action<Device>(UpdateConnectedUI), dev);
                        Device oldDev = Device.Copy(dev);
                        bool IsSuccess = m_DeviceDic.TryAdd(loginId, dev);
                        if (!IsSuccess)
                        {
                            LogHelper.WriteWithMethod(loginId.ToString());
                        }
                        if (ct.IsCancellationRequested)
                        {
                            m_IsCancel = true;
                            LogHelper.WriteWithMethod("cancel");
                            break;
                        }
                        SubDeviceEvent(dev, ct);

                        m_DeviceDic.TryUpdate(loginId, dev, oldDev);
                    }
                    catch (Exception ex)
                    {
                        if (ex is NETClientExcetion)
                        {
                            Dispatcher.BeginInvoke(new Action<Device>(UpdateWaitUI), dev);
                            Dispatcher.BeginInvoke(new Action<NETClientExcetion, string, string, string>(UpdateError), ex as NETClientExcetion, "Login", dev.IP, null);
                            Dispatcher.BeginInvoke(new Action<Device>(UpdateConnectFailedUI), dev);
                        }
                        else
                        {
                            LogHelper.WriteException(ex);
                        }

                    }
                }

                // A retry that is not cancelled enables the button again if any device is still
                // failing.
                if (m_IsCancel == false)
                {
                    Dispatcher.BeginInvoke(new Action(UpdateBtn), null);
                }
                LogHelper.WriteWithMethod("Leave");
            }, m_TaskFactory, m_CancellationTokenSource.Token);
        }
    }
}

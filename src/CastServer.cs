/*
 * Runs a TCP message server on a background thread that serves one phone client at a time, reads
 * framed JSON messages, and drives a native stream player from them. Each frame is an 8-byte
 * header (protocol id 1, then payload length, both 4-byte ints in BitConverter order) followed by
 * UTF-8 JSON with "action" and "data" keys. A setup message records the client's device info and
 * queues a player window on the UI thread. When that window reports it has loaded, the native
 * player starts on its handle and a setup reply goes back with ports or a receiver name. Native
 * callbacks and the reconnect timer run off the UI thread, so all window work goes through
 * MainWindow's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using ScreenCast.Model;
using ScreenCast.Service;
using ScreenCast.Widget;
using NLog;

using Newtonsoft.Json;
namespace ScreenCast
{
    /// <summary>
    /// Implements IPlayerWindowCallback because CreatePlayerWindow sets the player window's
    /// Delegate to this, so the window reports its load and close back through PlayerWindowLoaded
    /// and PlayerWindowClose.
    /// </summary>
    class CastServer : IPlayerWindowCallback
    {

        /// <summary>
        /// Makes the 5-second receive timeout go on a client socket only once. It is reset for each
        /// accepted client and in StopPlayer.
        /// </summary>
        private bool hasSetTimeout = false;
        public delegate void NetworkStateChangeDelegate(int state);
        /// <summary>
        /// Held in a field so the delegate passed to start_android_player stays reachable while
        /// this server lives. OnNetworkStateChange treats 1 as connected and any other value as a
        /// drop.
        /// </summary>
        NetworkStateChangeDelegate NetworkStateChangeCallback;
        /// <summary>
        /// The reconnecting overlay. ShowLoading creates it and HideLoading closes it, both through
        /// the Dispatcher or from UI-thread callers.
        /// </summary>
        private Loading loading;
        /// <summary>
        /// Written from the native callback thread. A drop starts the close timer only if a
        /// connection was reported before it.
        /// </summary>
        private bool isConnection;
        /// <summary>
        /// One-shot close timer armed on a drop. Whichever side takes it with Interlocked.Exchange
        /// stops and disposes it, so it is released only once.
        /// </summary>
        private System.Timers.Timer pendingTimer;


        [DllImport("StreamPlayer.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int start_android_player(IntPtr handle, short keep_aspect, int video_port, int audio_port, NetworkStateChangeDelegate network_statechange_callback);
        [DllImport("StreamPlayer.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int stop_android_player();
        [DllImport("StreamPlayer.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int start_ios_player(String airplay_name, IntPtr handle, short keep_aspect, short quality, short enable_audio, PlayerCallbackDelegate start_callback, PlayerCallbackDelegate stop_callback);
        [DllImport("StreamPlayer.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int stop_ios_player();

        [DllImport("StreamPlayer.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void crop_player(float x, float y, float w, float h);
        [DllImport("StreamPlayer.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void set_audio_channel(int channel);
        public delegate void PlayerCallbackDelegate();


    

    /// <summary>
    /// Defaults to 3396 in the constructor. It must be set before Start, because WaitForMessage
    /// binds the listener to it.
    /// </summary>
    public int MessagePort { get; set; }
        /// <summary>
        /// Default 9655/9654. PlayerWindowLoaded replaces both with free ports when DeviceUtil can
        /// find two.
        /// </summary>
        int VideoPort { get; set; }
        int AudioPort { get; set; }


        /// <summary>
        /// Called from native code. State 1 marks the link as up, cancels any pending close and
        /// hides the overlay. Any other state while connected marks it as down, shows the overlay
        /// and arms a 65-second one-shot timer that ends in AutoClose. Example: a drop followed by
        /// a reconnect 10 s later cancels the timer, and the player stays open.
        /// </summary>
        private void OnNetworkStateChange(int state)
        {
            Console.WriteLine("OnNetworkStateChange: " + state);
            if (state == 1)
            {
                isConnection = true;
                // Taken in one step: AutoClose may release the timer on the timer's thread.
                System.Timers.Timer timer = Interlocked.Exchange(ref pendingTimer, null);
                if (timer != null)
                {
                    timer.Stop();
                    timer.Close();
                }
                server.MainWindow.Dispatcher.BeginInvoke(new Action(HideLoading));

            }
            else
            {
                // Ignores drops before any connection and repeated drops. Without this, a second
                // drop would replace a timer that is still pending.
                if (!isConnection)
                {
                    return;
                }

                isConnection = false;
                server.MainWindow.Dispatcher.BeginInvoke(new Action(ShowLoading));
                Console.WriteLine("AutoClose 1 : " + CurrentTime());
                // Gives the client 65 seconds to reconnect. AutoReset is false, so Elapsed fires
                // once.
                pendingTimer = new System.Timers.Timer(65 * 1000);
                pendingTimer.Elapsed += AutoClose;
                pendingTimer.AutoReset = false;
                pendingTimer.Start();
            }
        }

        private string CurrentTime()
        {
            // Whole seconds since the Unix epoch, as text for console traces. Convert.ToInt64
            // rounds the fractional seconds rather than truncating them.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }
        /// <summary>
        /// Runs on a timer thread. It takes the timer atomically, so an expiry racing a reconnect
        /// disposes it only once. If the link is still down, it queues ClosePlayerWindow before
        /// PlayerWindowClose. The Dispatcher runs them in that order: the window is closed first,
        /// then the player is stopped and the socket shut.
        /// </summary>
        private void AutoClose(object sender, EventArgs e)
        {
            System.Timers.Timer timer = Interlocked.Exchange(ref pendingTimer, null);
            if (timer != null)
            {
                timer.Stop();
                timer.Close();
            }
            if (!isConnection)
            {
                Console.WriteLine("AutoClose 2 : " + CurrentTime());
                this.MainWindow.Dispatcher.BeginInvoke(new Action(ClosePlayerWindow));
                this.MainWindow.Dispatcher.BeginInvoke(new Action(PlayerWindowClose));
            }
        }

        private void ShowLoading()
        {
            loading = new Loading();
            // Places the overlay 120 units left of the primary screen's horizontal centre and 60
            // from the top.
            loading.Left = SystemParameters.FullPrimaryScreenWidth / 2.0 - 120;
            loading.Top = 60;
            loading.Show();
        }

        private void HideLoading()
        {
            if (loading != null)
            {
                loading.Close();
                loading = null;
            }
        }

        public MainWindow MainWindow { get; set; }

        /// <summary>
        /// Matched against the incoming "action" value with ==, so the comparison is exact and
        /// case-sensitive.
        /// </summary>
        static string ACTION_SETUP = "setup";
        static string ACTION_CROP = "crop";
        static string ACTION_HEARTBEAT = "heartbeat";
        static string ACTION_STREAMING = "streaming";
        static string ACTION_QUIT = "quit";
        static string ACTION_RECONNECTION = "reconnection";
        /// <summary>
        /// The most recently constructed instance. The static AirPlay callbacks and
        /// OnNetworkStateChange reach the server through it.
        /// </summary>
        static CastServer server = null;

        public string AirplayName { get; set; }

        private string GenerateAirplayName()
        {
            String[] ips = DeviceUtil.GetIPAddresses()[0].Split('.');
            return "CalroRen"+ips[2]+ips[3];
        }

        /// <summary>
        /// Registers itself as the static server and sets the default ports. The constructor does
        /// no network work; Start does.
        /// </summary>
        public CastServer()
        {
            server = this;
            MessagePort = 3396;
            VideoPort = 9655;
            AudioPort = 9654;
            NetworkStateChangeCallback = OnNetworkStateChange;
        }

        /// <summary>
        /// Loops until the buffer is full or Read returns 0 (peer closed), and returns the byte
        /// count so the caller can detect a short header. A Read that passes ReceiveTimeout throws,
        /// and the message loop catches it.
        /// </summary>
        private int ReadData(byte[] data)
        {
            int total = 0;
            while (total < data.Length)
            {

                int recv = _tcpClient.GetStream().Read(data, total, data.Length - total);
                if (recv == 0)
                    break;
                total += recv;
            }
            return total;
        }

        /// <summary>
        /// Reads exactly length bytes in chunks of at most 8192. For example, 20000 is read as
        /// 8192, 8192 and 3616. With length 0 the loop never runs and an empty array is returned.
        /// If the peer closes early, the result is shorter, which the caller checks.
        /// </summary>
        private byte[] ReadPayload(int length)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] chunk = new byte[Math.Min(length, 8192)];
                while (stream.Length < length)
                {
                    int recv = _tcpClient.GetStream().Read(chunk, 0, (int)Math.Min(chunk.Length, length - stream.Length));
                    if (recv == 0)
                        break;
                    stream.Write(chunk, 0, recv);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds the frame header in the same layout the message loop parses. A 30-byte payload
        /// gives a 38-byte buffer. Any exception, including one from a closed or null client, is
        /// swallowed, so callers carry on as if the send worked.
        /// </summary>
        private void SendData(byte[] data)
        {
            try
            {
                // convert int to byte[]
                byte[] protocal = System.BitConverter.GetBytes(1);
                byte[] textLength = System.BitConverter.GetBytes(data.Length);
                byte[] buffer = new byte[protocal.Length + textLength.Length + data.Length];
                Array.Copy(protocal, 0, buffer, 0, protocal.Length);
                Array.Copy(textLength, 0, buffer, protocal.Length, textLength.Length);
                Array.Copy(data, 0, buffer, protocal.Length + textLength.Length, data.Length);
                _tcpClient.GetStream().Write(buffer,0, buffer.Length);
                _tcpClient.GetStream().Flush();
            }
            catch
            {
                Console.WriteLine("send error");
            }

        }

        /// <summary>
        /// Body of the message thread. If the port cannot be bound, it reports the process holding
        /// it through CheckPort and ends. Otherwise the outer loop accepts one client at a time,
        /// and the inner loop handles that client's frames. The inner loop ends on a short read, a
        /// bad header, a quit, or any exception. The outer loop ends when AcceptTcpClient throws,
        /// which Stop causes by stopping the listener.
        /// </summary>
        protected void WaitForMessage()
        {

            try
            {
                _listener = new TcpListener(IPAddress.Any, MessagePort);
                _listener.Start();

            }
            catch
            {
                CheckPort();
                return;
            }
            while (true)
            {
                try
                {
                    _tcpClient = _listener.AcceptTcpClient();
                    // Each new client starts with no receive timeout until it sends a heartbeat or
                    // a reconnection.
                    hasSetTimeout = false;
                    LogManager.GetLogger("logger").Info("Accepct client : " + _tcpClient.Client.RemoteEndPoint.ToString());
                }
                catch (Exception e)
                {
                    LogManager.GetLogger("logger").Error(e);
                    break;
                }
                while (true)
                {
                    try
                    {
                        byte[] data = new byte[8];
                        int length = ReadData(data);
                        Console.WriteLine("length 1: " + length);
                        // Fewer than 8 bytes means the peer closed before a full header arrived.
                        if (length < 8)
                        {
                            break;
                        }
                        int protocol = BitConverter.ToInt32(data, 0);
                        int dataLength = BitConverter.ToInt32(data, 4);

                        // A protocol id other than 1 drops the client and queues the prompt in
                        // updateClient on the UI thread.
                        if (protocol != 1)
                        {
                            _tcpClient.Close();
                            this.MainWindow.Dispatcher.BeginInvoke(new Action(updateClient));
                            break;
                        }
                        if (dataLength < 0)
                        {
                            break;
                        }
                        data = ReadPayload(dataLength);
                        length = data.Length;

                        Console.WriteLine("length 2: " + length);
                        // A payload shorter than the header's length means the peer closed
                        // mid-frame.
                        if (length < dataLength)
                        {
                            break;
                        }
                        string jsonText = Encoding.UTF8.GetString(data);
                        Console.WriteLine("json: " + jsonText);
                        // A message without "action" or "data", or with "data" that is not an
                        // object, throws here. The catch below then ends the session.
                        Dictionary<string, Object> message = JsonConvert.DeserializeObject<Dictionary<string, Object>>(jsonText);
                        String action = (string)message["action"];
                        Newtonsoft.Json.Linq.JObject messageData = (Newtonsoft.Json.Linq.JObject)message["data"];
                 
                        LogManager.GetLogger("logger").Info("Receive Action : " + action + ", Client OS : " + (string)messageData["ostype"]);
                        if (action == ACTION_SETUP)
                        {


                            // Setup records the client, sends its info through HttpService and
                            // picks the audio channel. An iOS client also needs the Bonjour
                            // service running. If it cannot be started, an install prompt is
                            // queued and reading goes on without opening a window. The player
                            // itself starts later, in PlayerWindowLoaded, once the window exists.
                            _clientInfo = new ClientDeviceInfo(messageData);
                            HttpService http = new HttpService();
                            http.SendLog(_clientInfo);
                            if (_clientInfo.OS == ClientDeviceInfo.OSType.iOS_new)
                            {
                                set_audio_channel(1);
                            }
                            else
                            {
                                set_audio_channel(2);
                            }
                            if (_clientInfo.OS == ClientDeviceInfo.OSType.iOS)
                            {
                                bool isStart = DeviceUtil.StartService("Bonjour Service");
                                if (!isStart)
                                {
                                    this.MainWindow.Dispatcher.BeginInvoke(new Action(InstallBonjour));
                                    continue;
                                }
    
                            }
         
                            this.MainWindow.Dispatcher.BeginInvoke(new Action(CreatePlayerWindow));
                
                        }
                        else if (action == ACTION_QUIT)
                        {
                            // The OS type is lower-cased before the comparison. "android" and
                            // "ios_new" share the Android player. Any quit ends this client's
                            // session, including one with an unrecognised OS type, which stops no
                            // player.
                            String osType  = (string)messageData["ostype"];
                            osType = osType.ToLower();
                            if (osType == "android" || osType == "ios_new")
                            {
                                Console.WriteLine("android ACTION_QUIT");
                                stop_android_player();
                                _tcpClient.Close();
                                this.MainWindow.Dispatcher.BeginInvoke(new Action(ClosePlayerWindow));
                            }
                            else if (osType == "ios")
                            {
                                stop_ios_player();
                                _tcpClient.Close();
                                this.MainWindow.Dispatcher.BeginInvoke(new Action(HideGuide));
                            }

                            break;
                        }
                        else if (action == ACTION_CROP)
                        {
                            // The four values are cast from JSON tokens and passed to the native
                            // crop as they are.
                            float x = (float)messageData["x"];
                            float y = (float)messageData["y"];
                            float width = (float)messageData["w"];
                            float height = (float)messageData["h"];
                            crop_player(x, y, width, height);

                        }
                        else if (action == ACTION_HEARTBEAT)
                        {
                            // For Android and iOS_new clients, the first heartbeat sets a 5 s
                            // receive timeout. After that, a client that goes silent makes Read
                            // throw, and the session ends. Every heartbeat is answered with an
                            // empty-data heartbeat.
                            if (_clientInfo != null)
                            {
                                if (_clientInfo.OS == ClientDeviceInfo.OSType.Android || _clientInfo.OS == ClientDeviceInfo.OSType.iOS_new)
                                {
                                    if (!hasSetTimeout)
                                    {
                                        Console.WriteLine("ACTION_HEARTBEAT ReceiveTimeout");
                                        _tcpClient.ReceiveTimeout = 5000;
                                        hasSetTimeout = true;
                                    }
                                }
                            }

                            Dictionary<String, Object> json = new Dictionary<string, object>
                            {
                                { "action", ACTION_HEARTBEAT }, 
                                { 
                                    "data", new Dictionary<string, object>{}
                                }
                            };
                            String response = JsonConvert.SerializeObject(json);
                            byte[] buffer = Encoding.UTF8.GetBytes(response);

                            Console.WriteLine("start send heartbeat");
                            SendData(buffer);
                        }
                        else if (action == ACTION_RECONNECTION)
                        {
                            // Always sets the timeout and answers with PlayerWindowSign, so a
                            // returning client learns whether a player window is open.
                            _tcpClient.ReceiveTimeout = 5000;
                            hasSetTimeout = true;
                            SendConnectionInfo();
                        }

                    }
                    catch (Exception e)
                    {
                        LogManager.GetLogger("logger").Error(e);
                        break;
                    }
                }
                // Stop may have closed and cleared the client already.
                _tcpClient?.Close();
                Console.WriteLine("Thread Message exit 1");
            }
            Console.WriteLine("Thread Message exit");
        }

        private void  HideGuide()
        {
            this.MainWindow.ShowGuide(false);
        }

        /// <summary>
        /// Needs _clientInfo from a prior setup. Android-style clients get the player stopped, a
        /// quit frame, and the socket closed. iOS clients only have the AirPlay player stopped.
        /// </summary>
        private void StopPlayer()
        {
            hasSetTimeout = false;
            if (_clientInfo.OS == ClientDeviceInfo.OSType.Android || _clientInfo.OS == ClientDeviceInfo.OSType.iOS_new)
            {
                stop_android_player();
                Dictionary<String, Object> json = new Dictionary<string, object>
                {
                    { "action", ACTION_QUIT }, 
                    { 
                        "data", new Dictionary<string, object>{}
                    }
                };
                String response = JsonConvert.SerializeObject(json);
                byte[] buffer = Encoding.UTF8.GetBytes(response);
                SendData(buffer);
                Console.WriteLine("send quit");
                _tcpClient.Close();
            }
            else
            {
                stop_ios_player();
       
            }
        }

        /// <summary>
        /// Replies to a reconnection with {"player": 1} while a player window is open and 0
        /// otherwise.
        /// </summary>
        private void SendConnectionInfo()
        {
            Dictionary<String, Object> json = new Dictionary<string, object>
            {
                { "action", ACTION_RECONNECTION },
                { 
                    "data", new Dictionary<string, object>
                    {
                        { "player", PlayerWindowSign }                        
                    }
                },
            
            };

            String response = JsonConvert.SerializeObject(json);
            byte[] buffer = Encoding.UTF8.GetBytes(response);
            SendData(buffer);
        }

        /// <summary>
        /// Called when the player window closes, and from AutoClose. The window reference is
        /// cleared before StopPlayer sends the quit and shuts the socket.
        /// </summary>
        public void PlayerWindowClose()
        {
            PlayerWindowSign = 0;
            _playerWindow = null;
            this.MainWindow.Show();
            StopPlayer();
            HideLoading();
        }

        /// <summary>
        /// Runs once the player window has a handle. On the Android path, the native player starts
        /// on the chosen ports before the setup reply goes out, so the ports are live by the time
        /// the client uses them. On the iOS path, the AirPlay receiver starts under the generated
        /// name, the name is sent, and the player window stays hidden behind the guide until
        /// AirPlayStartCallback shows it.
        /// </summary>
        public void PlayerWindowLoaded()
        {
            IntPtr windowHandle = _playerWindow.WindowHandle;

            if (_clientInfo.OS == ClientDeviceInfo.OSType.Android || _clientInfo.OS == ClientDeviceInfo.OSType.iOS_new)
            {
                // A null result means two free ports were not found, so the defaults are used.
                int[] ports = DeviceUtil.FreeTcpPort(2);
                if (ports != null)
                {
                    VideoPort = ports[0];
                    AudioPort = ports[1];
                }
                else
                {
                    VideoPort = 9655;
                    AudioPort = 9654;
                }

                start_android_player(windowHandle, _clientInfo.KeepAspect,  VideoPort, AudioPort, NetworkStateChangeCallback);


                Dictionary<String, Object> json = new Dictionary<string, object>
                {
                    { "action", ACTION_SETUP },
                    { 
                        "data", new Dictionary<string, object>
                        {
                            { "videoport", VideoPort },
                            { "audioport", AudioPort },
                            { "width", System.Windows.SystemParameters.PrimaryScreenWidth },
                            { "height", System.Windows.SystemParameters.PrimaryScreenHeight }
                        }
                    },
                
                };

                String response = JsonConvert.SerializeObject(json);
                byte[] buffer = Encoding.UTF8.GetBytes(response);
                SendData(buffer);

                this.MainWindow.Hide();
            }
            else
            {
                AirplayName = GenerateAirplayName();
                start_ios_player(AirplayName, windowHandle, _clientInfo.KeepAspect, _clientInfo.Quality, _clientInfo.EnableAudio, StartCallback, StopCallback);
                AirplayName = GenerateAirplayName();
                Dictionary<String, Object> json = new Dictionary<string, object>
                {
                    { "action", ACTION_SETUP }, 
                    { 
                        "data", new Dictionary<string, object>
                        {
                            { "airplay", AirplayName }  
                        }
                    },
                
                };

                String response = JsonConvert.SerializeObject(json);
                byte[] buffer = Encoding.UTF8.GetBytes(response);
                SendData(buffer);
                _playerWindow.Hide();
                this.MainWindow.ShowGuide(true);
            }


        }
        private void updateClient()
        {
            // Queued when a frame's protocol id is not 1.
            System.Windows.MessageBox.Show("请升级您的汗微·微课宝App到最新版.", "", MessageBoxButton.OK);
        }

        /// <summary>
        /// On OK, launches the installer from the application directory. The 64-bit or 32-bit
        /// package is chosen by the OS bitness.
        /// </summary>
        private void InstallBonjour()
        {
            if (System.Windows.MessageBox.Show("您的机器没有安装Bonjour服务，请点击确定安装，安装后再重试.", "", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                string targetPath;
                if (Environment.Is64BitOperatingSystem)
                {
                    targetPath = AppDomain.CurrentDomain.BaseDirectory + "Bonjour64.msi";
                }
                else
                {
                    targetPath = AppDomain.CurrentDomain.BaseDirectory + "Bonjour.msi";
                }
                
                Process process = new Process();
                process.StartInfo.FileName = targetPath;
                process.Start();
            }
        }

        /// <summary>
        /// Closes any existing window first, so a repeated setup replaces it. The sign is set to 1
        /// before the new window is shown.
        /// </summary>
        private void  CreatePlayerWindow()
        {
            ClosePlayerWindow();
            PlayerWindowSign = 1;
  
                if (_playerWindow == null)
                {
                    _playerWindow = new PlayerWindow();
                    _playerWindow.Delegate = this;
                    _playerWindow.Show();

                }


        }

        /// <summary>
        /// Used when an AirPlay stream starts: it brings the hidden player window forward and hides
        /// the guide and the main window.
        /// </summary>
        private void ShowPlayerWindow()
        {
            if (_playerWindow != null)
            {
                _playerWindow.Show();

            }
            this.MainWindow.ShowGuide(false);
            this.MainWindow.Hide();
        }

        /// <summary>
        /// Shows the main window again only while the server is running, so closing during Stop
        /// does not bring it back.
        /// </summary>
        private void  ClosePlayerWindow()
        {
            PlayerWindowSign = 0;
            if (_playerWindow != null)
            {
                _playerWindow.Close();
                _playerWindow = null;
                if (_running)
                {
                    this.MainWindow.Show();
                }
            }
            HideLoading();
        }

        /// <summary>
        /// Static so the delegates handed to start_ios_player are never collected while native code
        /// may call them.
        /// </summary>
        static PlayerCallbackDelegate StartCallback = new PlayerCallbackDelegate(AirPlayStartCallback);
        static PlayerCallbackDelegate StopCallback = new PlayerCallbackDelegate(AirPlayStopCallback);

        /// <summary>
        /// Runs on a native thread. It tells the client streaming has begun under the current name,
        /// then shows the player window on the UI thread.
        /// </summary>
        private static void AirPlayStartCallback()
        {
            LogManager.GetLogger("logger").Info("Airplay State : Started");
            Dictionary<String, Object> json = new Dictionary<string, object>
                {
                    { "action", ACTION_STREAMING }, 
                    { 
                        "data", new Dictionary<string, object>
                        {
                            { "airplay", server.AirplayName }  
                        }
                    },
                
                };

            String response = JsonConvert.SerializeObject(json);
            byte[] buffer = Encoding.UTF8.GetBytes(response);
            server.SendData(buffer);

            server.MainWindow.Dispatcher.BeginInvoke(new Action(server.ShowPlayerWindow));
        }

        /// <summary>
        /// Sends a quit and closes the socket if a client exists, ignoring any failure, then closes
        /// the player window on the UI thread.
        /// </summary>
        private static void AirPlayStopCallback()
        {


            LogManager.GetLogger("logger").Info("Airplay State : Stopped");

            if (server._tcpClient != null)
            {
                try
                {
                    Dictionary<String, Object> json = new Dictionary<string, object>
                    {
                        { "action", ACTION_QUIT }, 
                        { 
                            "data", new Dictionary<string, object>
                            {
                                { "airplay", server.AirplayName }  
                            }
                        },
                
                    };
                   
                    String response = JsonConvert.SerializeObject(json);
                    byte[] buffer = Encoding.UTF8.GetBytes(response);
                    server.SendData(buffer);
                    server._tcpClient.Close();
                }
                catch
                {

                }
            }

            server.MainWindow.Dispatcher.BeginInvoke(new Action(server.ClosePlayerWindow));
        }  


        TcpListener _listener;
        TcpClient _tcpClient;
        Thread _messageThread;
        PlayerWindow _playerWindow;
        ClientDeviceInfo _clientInfo;

        /// <summary>
        /// True between Start and Stop. ClosePlayerWindow checks it.
        /// </summary>
        bool _running = false;

        /// <summary>
        /// 1 from CreatePlayerWindow until the window is closed. It is reported in reconnection
        /// replies.
        /// </summary>
        private int PlayerWindowSign = 0;
        public void Start()
        {
            _running = true;
            _messageThread = new Thread(WaitForMessage);
            _messageThread.Start();
        }

        /// <summary>
        /// Stops the native player for the client's OS. It then closes the client so a blocking
        /// Read fails, and stops the listener so AcceptTcpClient throws and the thread can leave
        /// its loops. Only after that does it join the thread. Joining without closing both first
        /// could block. It needs Start to have created the thread.
        /// </summary>
        public void Stop()
        {
            _running = false;
            if (_clientInfo != null)
            {
                if (_clientInfo.OS == ClientDeviceInfo.OSType.Android || _clientInfo.OS == ClientDeviceInfo.OSType.iOS_new)
                {
                    stop_android_player();
                }
                if (_clientInfo.OS == ClientDeviceInfo.OSType.iOS)
                {
                    stop_ios_player();
                }
            }
            

            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
            }
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
             _messageThread.Join();
            
        }

        /// <summary>
        /// Runs netstat filtered by the port and takes the last whitespace-separated token as the
        /// PID, keeping only its digits. For example, "LISTENING 4321\r\n" gives "4321". It then
        /// runs tasklist filtered by that PID and shows the first token, the image name. Any
        /// failure is ignored.
        /// </summary>
        public void CheckPort()
        {
            try
            {
                String[] array = ExecuteWithOutput("netstat -ano|findstr " + MessagePort).Split(' ');
                String pid = array[array.Length - 1].Trim();
                pid = new string(pid.Where(char.IsDigit).ToArray());
                
                array = ExecuteWithOutput("tasklist|findstr " + pid).Split(' ');
                Action<String> action = ShowMessage;
                MainWindow.Dispatcher.BeginInvoke(action, array[0]);
            }
            catch
            {
                
            }



        }

        /// <summary>
        /// Runs the command through cmd /S /C with no window and captures standard output. It reads
        /// to the end before WaitForExit, so a full output pipe cannot block the child.
        /// </summary>
        public string ExecuteWithOutput(string command)
        {
     
            ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/S /C " + command);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            using (System.Diagnostics.Process p = new System.Diagnostics.Process())
            {
                p.StartInfo = info;
                p.Start();

                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public void ShowMessage(String msg)
        {
            // Appends fixed text after the process name found by CheckPort.
            System.Windows.MessageBox.Show(msg + "占用了端口");
        }
    }
}

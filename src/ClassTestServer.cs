/*
 * Runs a TCP server on TestPort that takes one client at a time and bridges it to an answer-card
 * receiver driven through TopicReader. Each incoming frame is an 8-byte header (two BitConverter
 * Int32 values: type, then payload length) followed by a UTF-8 JSON payload, which ProcessMessage
 * dispatches by its "action" field to device calls. Replies and device events go back to the same
 * connection through WriteData, framed the same way with type 2. TopicReaderCallback turns
 * receiver events into answer, race and error messages. CheckDevice must succeed first, because
 * the start and stop calls use the _deviceName it sets.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScreenCast.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;

namespace ScreenCast
{
    public class ClassTestServer
    {
        //发送错误
        //{"action":"error","data":{"errorcode":0}}

        //停止测试
        //{"action":"stoptest"}

        //停止抢答
        //{"action":"stoprace"}
        public int TestPort { get; set; }

        private TcpListener _listener;
        /// <summary>
        /// Connection currently served by ReceiveMessage; WriteData and the reads in ReadData and
        /// ReadPayload all go through it.
        /// </summary>
        private TcpClient _tcpClient;
        private Thread _messageThread;
        /// <summary>
        /// Set by Start and cleared by Stop so that a second Stop does nothing; the accept loop
        /// itself ends only when the listener is stopped.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Receiver opened by CheckDevice; null means no device is open, so the next checkdevice
        /// scans again. OnError also clears it when the device disconnects.
        /// </summary>
        private string _deviceName;
        private bool _raceReceived;

        /// <summary>
        /// Only one of _currentTest and _currentExam is set by StartTest and StartExam: each start
        /// clears the other.
        /// </summary>
        private TestInfo _currentTest;
        private ExamInfo _currentExam;

        private static string ACTION_CHECK_DEVICE = "checkdevice";
        private static string ACTION_START_TEST = "starttest";
        private static string ACTION_STOP_TEST = "stoptest";
        private static string ACTION_ANSWER = "answer";
        private static string ACTION_START_RACE = "startrace";
        private static string ACTION_STOP_RACE = "stoprace";
        private static string ACTION_RACE = "race";
        private static string ACTION_ERROR = "error";
        private static string ACTION_AUTO_TEST = "autotest";
        private static string ACTION_STOP = "stop";
        private static string ACTION_START_EXAM = "startexam";
        private static string ACTION_EXAM_ANSWER = "examanswer";
        /// <summary>
        /// Skips empty tokens, so the answer "A  √" splits into ["A", "", "√"] and becomes ["A",
        /// "T"]. The two mark symbols map to "T" and "F", and any other token is kept as it is.
        /// </summary>
        private void AddAnswer(List<string> answers, string ans)
        {
            if (ans.Length > 0)
            {
                if (ans == "√")
                    answers.Add("T");
                else if (ans == "×")
                    answers.Add("F");
                else
                    answers.Add(ans);
            }
        }
        /// <summary>
        /// Single-card test answers carry no question position, so bignum and smallnum are sent as
        /// 0.
        /// </summary>
        public void ReceiveTest(JObject obj)
        {
            string card = (string)obj["CardID"];
            string[] anss = ((string)obj["Answer"]).Split(' ');
            List<string> answers = new List<string>();
            foreach (string ans in anss)
            {
                AddAnswer(answers, ans);
            }
            ReceiveAnswer(ACTION_ANSWER, card, 0, 0, answers);
        }
        public void ReceiveMultiTest(JObject obj)
        {
            string card = (string)obj["CardID"];
            string[] anss = ((string)obj["Answer"]).Split(' ');
            List<string> answers = new List<string>();
            foreach (string ans in anss)
            {
                AddAnswer(answers, ans);
            }
            ReceiveAnswer(ACTION_ANSWER, card, 0, 0, answers);
        }
        public void ReceiveExam(JObject obj)
        {
            string card = (string)obj["CardID"];
            // The receiver numbers from 1 and the client gets numbers from 0: BigNum 2 and
            // SmallNum 3 are sent as 1 and 2.
            int bigNum = (int)obj["BigNum"] - 1;
            int smallNum = (int)obj["SmallNum"] - 1;
            string[] anss = ((string)obj["Answer"]).Split(' ');
            List<string> answers = new List<string>();
            foreach (string ans in anss)
            {
                AddAnswer(answers, ans);
            }
            ReceiveAnswer(ACTION_EXAM_ANSWER, card, bigNum, smallNum, answers);
        }
        public void SendError(int code)
        {
            var obj = new Dictionary<string, Object>();
            var errorMessage = new Dictionary<string, Object>();
            errorMessage["errorcode"] = code;
            obj["action"] = ACTION_ERROR;
            obj["data"] = errorMessage;
            string jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
        }
        public ClassTestServer()
        {
            TestPort = 3397;
        }
        /// <summary>
        /// Closing the client makes the pending read end or throw, and stopping the listener makes
        /// AcceptTcpClient throw, so ReceiveMessage leaves both loops and Join can return.
        /// </summary>
        public void Stop()
        {
            if (!_running)
            {
                return;
            }
            _running = false;
            if (_deviceName != null)
            {
                TopicReader.TPEDU_Close(_deviceName);
                _deviceName = null;
            }
            TopicReader.TPEDU_Release();
            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
            if (_listener != null)
            {
                _listener.Stop();
            }
            _messageThread.Join();
        }
        public void Start()
        {
            // Initialises the receiver library before the listener thread starts; Stop releases
            // it.
            TopicReader.TPEDU_Init();
            _running = true;
            _deviceName = null;
            _messageThread = new Thread(new ThreadStart(ReceiveMessage));
            _messageThread.Start();
        }

        private void ReceiveMessage()
        {
            // If the port cannot be bound, the thread ends at once and no connection is ever
            // served.
            try
            {
                _listener = new TcpListener(IPAddress.Any, TestPort);
                _listener.Start();
            }
            catch
            {
                return;
            }
            while (true)
            {
                try
                {
                    _tcpClient = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                // Any failure in this loop drops the current connection: a short header, an
                // incomplete payload, or an exception from ProcessMessage such as a missing
                // "action" key. The outer loop then waits for the next client.
                while (true)
                {
                    try
                    {
                        byte[] header = new byte[8];
                        if (ReadData(header) < 8)
                        {
                            break;
                        }
                        int msgType = BitConverter.ToInt32(header, 0);
                        int length = BitConverter.ToInt32(header, 4);
                        byte[] data = ReadPayload(length);
                        if (data == null)
                        {
                            break;
                        }
                        string json = Encoding.UTF8.GetString(data);
                        ProcessMessage(json);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
                _tcpClient.Close();
            }
        }

        /// <summary>
        /// Reads exactly length bytes in chunks of at most 4096; for 10000 bytes that is at least
        /// three reads of 4096, 4096 and 1808. Returns null on a negative length or if the peer
        /// closes early.
        /// </summary>
        private byte[] ReadPayload(int length)
        {
            if (length < 0)
            {
                return null;
            }
            using (MemoryStream payload = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int remaining = length;
                while (remaining > 0)
                {
                    int read = _tcpClient.GetStream().Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    if (read == 0)
                    {
                        return null;
                    }
                    payload.Write(buffer, 0, read);
                    remaining -= read;
                }
                return payload.ToArray();
            }
        }

        /// <summary>
        /// Returns the count actually filled; a result below data.Length means the peer closed the
        /// stream.
        /// </summary>
        private int ReadData(byte[] data)
        {
            int pos = 0;
            while (pos < data.Length)
            {
                int read = _tcpClient.GetStream().Read(data, pos, data.Length - pos);
                if (read == 0)
                {
                    break;
                }
                pos += read;
            }
            return pos;
        }

        /// <summary>
        /// Here state true means failure, and it is reported inverted: data.state is 0 on failure
        /// and 1 on success. If no device is found, msg stays null, so the failure is sent but no
        /// message box is shown.
        /// </summary>
        public void CheckDevice(JArray cards)
        {
            bool state = false;
            string msg = "";
            if (_deviceName == null)
            {
                List<string> list = TopicReader.TPEDU_GetDevices();
                int count = list.Count;
                if (count > 0)
                {
                    state = true;
                    msg = "接收器未初始化";
                    //打开接收器
                    for (int i = 0; i < count; i++)
                    {
                        _deviceName = list[i];
                        if (TopicReader.TPEDU_Open(_deviceName) > 0
                            && TopicReader.TPEDU_SetCallback(new TopicReaderCallback(this)) == 1
                            && TopicReader.TPEDU_EnableWhitelist(_deviceName, 1) == 1)
                        {
                            state = false;
                            msg = "";
                            break;
                        }
                    }
                    if (state)
                    {
                        _deviceName = null;
                    }
                }
                else
                {
                    state = true;
                    msg = null;
                }
            }
            // When a device is already open, only the whitelist is refreshed from the supplied
            // card list.
            if (state == false && cards != null)
            {
                AddWhiteList(cards, _deviceName);
            }
            var obj = new Dictionary<string, Object> { { "action", ACTION_CHECK_DEVICE } };
            var data = new Dictionary<string, Object>();
            data["state"] = state ? 0 : 1;
            data["msg"] = msg;
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
            // The reply has already been written, but MessageBox.Show holds this listener thread
            // until the box is closed, so later messages wait.
            if (state == true && msg != null)
            {
                MessageBox.Show(msg);
            }
        }
        private int AddWhiteList(JArray cards, String deviceName)
        {
            // Clearing first makes the new list replace the old one instead of adding to it. Card
            // ids are joined with ";", so ["001","002"] becomes "001;002".
            ClearWhiteList(deviceName);
            int count = cards.Count();
            string[] list = new string[count];
            for (int i = 0; i < count; i++)
            {
                list[i] = (string)cards[i];
            }
            TopicReader.TPEDU_AddtoWhitelist(deviceName, String.Join(";", list));
            return count;
        }

        /// <summary>
        /// The receiver is stopped before the race mode is set. Unlike the other start and stop
        /// calls, no reply is sent to the client.
        /// </summary>
        private void StartRace()
        {
            _raceReceived = false;
            TopicReader.TPEDU_Stop(_deviceName);
            TopicReader.TPEDU_SetMode(_deviceName, 4, "0", 20000);
            TopicReader.TPEDU_Start(_deviceName);
        }

        /// <summary>
        /// The reply uses action "stop", not "stoprace", and the same holds for StopTest; its state
        /// is the return value of TPEDU_Stop.
        /// </summary>
        private void StopRace()
        {
            int state = TopicReader.TPEDU_Stop(_deviceName);
            var obj = new Dictionary<string, Object> { { "action", ACTION_STOP } };
            var data = new Dictionary<string, Object> { { "state", state } };
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
        }
        private void StartTest(TestInfo testInfo)
        {
            _currentExam = null;
            _currentTest = testInfo;
            string mode = testInfo.Mode;
            TopicReader.TPEDU_SetMode(_deviceName, 1, mode, 20000);
            // The reply state is the return value of TPEDU_Start, passed on unchanged.
            int state = TopicReader.TPEDU_Start(_deviceName);
            var obj = new Dictionary<string, Object> { { "action", ACTION_START_TEST } };
            var data = new Dictionary<string, Object> { { "state", state } };
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
        }
        private void StopTest()
        {
            int state = TopicReader.TPEDU_Stop(_deviceName);
            var obj = new Dictionary<string, Object> { { "action", ACTION_STOP } };
            var data = new Dictionary<string, Object> { { "state", state } };
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
        }
        private void StartExam(ExamInfo examInfo)
        {
            _currentTest = null;
            _currentExam = examInfo;
            Console.Out.WriteLine("Param: " + examInfo.ExamParam);
            TopicReader.TPEDU_SetMode(_deviceName, 3, examInfo.ExamParam, 20000);
            int state = TopicReader.TPEDU_Start(_deviceName);
            var obj = new Dictionary<string, Object> { { "action", ACTION_START_EXAM } };
            var data = new Dictionary<string, Object> { { "state", state } };
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
        }
        private void StartAutoTest(int state)
        {
            // For state 1 the whitelist is turned off (0) before the auto test starts; any other
            // state is passed straight to TPEDU_AutoTest.
            if (state == 1)
            {
                int ret1 = TopicReader.TPEDU_EnableWhitelist(_deviceName, 0);
                int ret2 = TopicReader.TPEDU_AutoTest(_deviceName, state, 2);
                Console.WriteLine("ret1: " + ret1);
                Console.WriteLine("ret2: " + ret2);
            }
            else
            {
                TopicReader.TPEDU_AutoTest(_deviceName, state, 2);
            }

        }
        private void ClearWhiteList(string deviceName)
        {
            TopicReader.TPEDU_RemovefromWhitelist(_deviceName, null);
        }
        /// <summary>
        /// Called from the callback for every recognised answer. The "id" field is always sent
        /// empty.
        /// </summary>
        private void ReceiveAnswer(string action, string card, int bigNum, int smallNum, List<string> answer)
        {
            var obj = new Dictionary<string, Object>();
            var data = new Dictionary<string, Object>();
            data["id"] = "";
            data["cardid"] = card;
            data["bignum"] = bigNum;
            data["smallnum"] = smallNum;
            data["answer"] = answer;
            obj["action"] = action;
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            Console.WriteLine("answer: " + jsonStr);
            WriteData(jsonStr);
        }
        private void ReceiveRace(string card)
        {
            var obj = new Dictionary<string, Object>();
            var data = new Dictionary<string, Object>();
            data["cardid"] = card;
            obj["action"] = ACTION_RACE;
            obj["data"] = data;
            String jsonStr = JsonConvert.SerializeObject(obj);
            WriteData(jsonStr);
        }
        private void ProcessMessage(string json)
        {
            Console.Out.WriteLine("receive: " + json);
            // Nested JSON objects and arrays come back as JObject and JArray, which is what the
            // casts below depend on. Unknown actions are ignored.
            var obj = JsonConvert.DeserializeObject<Dictionary<string, Object>>(json);
            string action = (string)obj["action"];
            if (action == ACTION_CHECK_DEVICE)
            {
                var dataObj = (JObject)obj["data"];
                JArray cards = (JArray)dataObj["cardlist"];
                CheckDevice(cards);
            }
            else if (action == ACTION_START_TEST)
            {
                TestInfo testInfo = new TestInfo((JObject)obj["data"]);
                StartTest(testInfo);
            }
            else if (action == ACTION_STOP_TEST)
            {
                StopTest();
            }
            else if (action == ACTION_START_RACE)
            {
                StartRace();
            }
            else if (action == ACTION_STOP_RACE)
            {
                StopRace();
            }
            else if (action == ACTION_AUTO_TEST)
            {
                var dataObj = (JObject)obj["data"];
                int state = (int)dataObj["state"];
                // The autotest data object is also used as the test description, replacing any
                // current test.
                _currentTest = new TestInfo(dataObj);
                StartAutoTest(state);
            }
            else if (action == ACTION_START_EXAM)
            {
                // Unlike starttest, the startexam payload's data is an array.
                ExamInfo examStartInfo = new ExamInfo((JArray)obj["data"]);
                StartExam(examStartInfo);
            }
        }

        private void WriteData(string msg)
        {
            Console.Out.WriteLine("send: " + msg);
            WriteData(Encoding.UTF8.GetBytes(msg));
        }
        /// <summary>
        /// Exceptions are swallowed, so a send while no client is connected, or after it closed, is
        /// silently dropped.
        /// </summary>
        private void WriteData(byte[] data)
        {
            try
            {
                byte[] bytes = BitConverter.GetBytes(2); // 类型
                _tcpClient.GetStream().Write(bytes, 0, 4);
                bytes = BitConverter.GetBytes(data.Length);
                _tcpClient.GetStream().Write(bytes, 0, 4);
                _tcpClient.GetStream().Write(data, 0, data.Length);
                _tcpClient.GetStream().Flush();
            }
            catch
            {
            }
        }
        private class TopicReaderCallback : TopicReader.ICallback
        {
            /// <summary>
            /// Gives the callback access to the server's private send methods and device state.
            /// </summary>
            private ClassTestServer _server;
            public TopicReaderCallback(ClassTestServer server)
            {
                _server = server;
            }
            public void OnError(TopicReader.ErrorCode code, String msg)
            {
                // Only a disconnect is forwarded to the client and clears the device name; other
                // errors are only written to the console.
                if (code == TopicReader.ErrorCode.DEVICE_DISCONNECTED)
                {
                    _server._deviceName = null;
                    _server.SendError((int)code);
                }
                Console.WriteLine(msg);
            }
            public void OnAnswer(int count, string answer)
            {
                // The event text is parsed as a JSON array, and only its first element is handled.
                JObject obj = (JObject)JsonConvert.DeserializeObject<JArray>(answer).First();
                // A "Hand" entry is a race press. An "Answer" entry is routed by Type: "1" to
                // ReceiveTest, "2" to ReceiveMultiTest and "3" to ReceiveExam; other types are
                // ignored.
                if (obj.ContainsKey("Hand"))
                {
                    string card = (string)obj["CardID"];
                    _server.ReceiveRace(card);
                }
                else if (obj.ContainsKey("Answer"))
                {
                    string type = (string)obj["Type"];
                    if (type == "1")
                    {
                        _server.ReceiveTest(obj);
                    }
                    else if (type == "2")
                    {
                        _server.ReceiveMultiTest(obj);
                    }
                    else if (type == "3")
                    {
                        _server.ReceiveExam(obj);
                    }
                }
            }
            public void OnSign(int count, string answer)
            {
                Console.WriteLine("签到: " + count + ", " + answer);
            }
        }
        public enum TopicMode
        {
            UNKNOW, TEST, RACE
        }
    }

}

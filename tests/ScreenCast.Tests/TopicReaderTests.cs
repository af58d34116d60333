using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace ScreenCast.Tests
{
    public class TopicReaderTests
    {
        // The stand-in's extra export: plays one receiver event into the registered callback.
        [DllImport("TopicReader.dll")]
        private static extern void TPEDU_PlayEvent(int msg, int count, string text);

        private class Listener : TopicReader.ICallback
        {
            public readonly List<string> Events = new List<string>();
            public void OnError(TopicReader.ErrorCode code, string msg) { Events.Add("error " + code + " " + msg); }
            public void OnAnswer(int count, string answer) { Events.Add("answer " + count + " " + answer); }
            public void OnSign(int count, string answer) { Events.Add("sign " + count + " " + answer); }
        }

        [Fact]
        public void DeviceListSkipsEmptyPieces()
        {
            Assert.Equal(new[] { "Receiver-1" }, TopicReader.TPEDU_GetDevices());
        }

        [Fact]
        public void ReaderMustBeOpenOnceForCommands()
        {
            Assert.Equal(-1, TopicReader.TPEDU_Open("Receiver-9"));
            Assert.Equal(-1, TopicReader.TPEDU_Open("Receiver-9"));
            Assert.Equal(-99, TopicReader.TPEDU_Start("Receiver-9"));

            Assert.Equal(1, TopicReader.TPEDU_Open("Receiver-1"));
            Assert.Equal(-99, TopicReader.TPEDU_Open("Receiver-1"));
            Assert.Equal(1, TopicReader.TPEDU_SetMode("Receiver-1", 3, "2:69,138", 20000));
            Assert.Equal(1, TopicReader.TPEDU_Close("Receiver-1"));

            Assert.Equal(-99, TopicReader.TPEDU_Stop("Receiver-1"));
            Assert.Equal(-99, TopicReader.TPEDU_Close("Receiver-1"));
        }

        [Fact]
        public void EventsReachTheListenerByMessageCode()
        {
            var listener = new Listener();
            Assert.Equal(1, TopicReader.TPEDU_SetCallback(listener));

            TPEDU_PlayEvent(1, 0, null);
            TPEDU_PlayEvent(2, 1, "[{\"CardID\":\"7\"}]");
            TPEDU_PlayEvent(3, 0, "busy");
            TPEDU_PlayEvent(4, 2, "a");
            TPEDU_PlayEvent(5, 3, "s");
            TPEDU_PlayEvent(8, 4, "b");
            TPEDU_PlayEvent(-3, 0, null);
            TPEDU_PlayEvent(6, 0, null);

            Assert.Equal(new[]
            {
                "error DEVICE_DISCONNECTED 设备被拔出",
                "answer 1 [{\"CardID\":\"7\"}]",
                "error COMMON busy",
                "answer 2 a",
                "sign 3 s",
                "answer 4 b",
                "error COMMON 数据接收超时",
                "error COMMON ",
            }, listener.Events);
        }
    }
}

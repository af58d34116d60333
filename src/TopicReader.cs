/*
 * Wraps a native answer-device library through P/Invoke so callers can address devices by name
 * while the native handles stay in a static table. Callers enumerate names with TPEDU_GetDevices,
 * open one with TPEDU_Open and register an ICallback with TPEDU_SetCallback; the name-based
 * wrappers then look up the handle and forward it with a fixed timeout. Device results come back
 * through CallbackFunc, which turns native message codes into ICallback calls. A name that was
 * never opened yields -99, "-99", null or a default status without calling native code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace ScreenCast
{

    internal static class TopicReader
    {
        /// <summary>
        /// DEVICE_DISCONNECTED is raised for native message 1; COMMON covers message 3 and every
        /// message number CallbackFunc does not recognise.
        /// </summary>
        public enum ErrorCode
        {
            DEVICE_DISCONNECTED = 1,
            COMMON = 2
        }

        /// <summary>
        /// This signature must match how the native library calls back; it is Cdecl while most
        /// imports below are StdCall.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FUNPTR_ANSWER_CALLBACK(Int32 device, Int32 msg, Int32 params1, IntPtr params2);

        /// <summary>
        /// The caller implements this to receive results: count is the native params1 value and
        /// answer is params2 read as an ANSI string.
        /// </summary>
        public interface ICallback
        {
            void OnError(ErrorCode code, string msg);
            void OnAnswer(int count, string answer);
            void OnSign(int count, string answer);

        }

        [DllImport("TopicReader.dll")]
        public static extern Int32 TPEDU_Init();

        [DllImport("TopicReader.dll")]
        public static extern Int32 TPEDU_Release();

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_EnumDevices(StringBuilder devices);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_OpenDevice(string deviceName);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_CloseDevice(Int32 device);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_SetCallbackAddr(FUNPTR_ANSWER_CALLBACK callback);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_Reset(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_UpdateTime(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_SetWorkMode(Int32 device, Int32 mode, string param, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_Start(Int32 device);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_Stop(Int32 device);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_GetFirmwareVer(Int32 device, ref byte major, ref byte minor);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_GetMiddlewareVer(ref byte major, ref byte minor);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_EnableWhitelist(Int32 device, Int32 enable, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_AddtoWhitelist(Int32 device, string id, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_RemovefromWhitelist(Int32 device, string id, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_GetWhitelist(Int32 device, UInt32[] id, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_Att_All_Start(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_Att_All_Close(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_Att_All_Init(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_GetDeviceStatus(Int32 device, ref TB_DeviceStatus ds, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_ConcurrentTest(Int32 device, Int32 status, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_AutoTest(Int32 device, Int32 status, Int32 ivterval, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_UnlockRegister(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_SetReaderID(Int32 device, Int32 ReaderID, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_QueryReaderID(Int32 device, ref Int32 ReaderID, Int32 timeout);

        /// <summary>
        /// Unlike its neighbours this import is Cdecl; the StringBuilder gives the native side a
        /// writable buffer whose size is passed in length.
        /// </summary>
        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 TPEDU_About(Int32 device, StringBuilder about, Int32 length, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_SignIn(Int32 device, Int32 timeout);

        [DllImport("TopicReader.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 TPEDU_SignInClose(Int32 device, Int32 timeout);

        /// <summary>
        /// Filled by reference in TPEDU_GetDeviceStatus; field order and types define the native
        /// layout, and the bool marshals by default as a 4-byte value.
        /// </summary>
        public struct TB_DeviceStatus
        {
            public bool WhitelistStatus;
            public Int32 AttStatus;
        }

        /// <summary>
        /// Maps a device name to the handle from TPEDU_OpenDevice, boxed in the non-generic
        /// Hashtable and so unboxed with an (Int32) cast on each lookup. An entry is added only for
        /// a positive handle and removed only when the close succeeds.
        /// </summary>
        private static Hashtable deviceTable = new Hashtable();

        /// <summary>
        /// Keeps the delegate given to native code reachable; if only native code referred to it,
        /// the garbage collector could reclaim it and a later callback would call into freed
        /// memory.
        /// </summary>
        private static FUNPTR_ANSWER_CALLBACK callbackDelegate;
        /// <summary>
        /// When this is null, CallbackFunc logs incoming messages and drops them.
        /// </summary>
        private static ICallback callback;

        /// <summary>
        /// Splits the 4096-character buffer on ';' and drops empty pieces, so "A;B;" yields A and
        /// B; a native result of 0 or less gives an empty list.
        /// </summary>
        public static List<string> TPEDU_GetDevices()
        {
            StringBuilder sb = new StringBuilder(4096);
            List<string> ret = new List<string>();
            if (TPEDU_EnumDevices(sb) > 0)
            {
                String[] devices = sb.ToString().Split(';');
                foreach (var item in devices)
                {
                    if (item.Length > 0) ret.Add(item);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns -99 if the name is already open, 1 after storing a positive handle, or the
        /// native result (0 or negative) otherwise; the handle itself is never returned to the
        /// caller.
        /// </summary>
        public static Int32 TPEDU_Open(string deviceName)
        {
            if (deviceTable.Contains(deviceName)) return -99;

            Int32 device = TPEDU_OpenDevice(deviceName);
            if (device > 0)
            {
                deviceTable.Add(deviceName, device);
                return 1;
            }

            return device;
        }

        /// <summary>
        /// A close result of 0 or less keeps the entry, so the name still counts as open and the
        /// close can be retried.
        /// </summary>
        public static Int32 TPEDU_Close(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 err = TPEDU_CloseDevice((Int32)deviceTable[deviceName]);
            if (err > 0)
            {
                deviceTable.Remove(deviceName);
            }
            return err;
        }

        /// <summary>
        /// Messages 2, 4 and 8 go to OnAnswer and message 5 to OnSign, each with params1 as the
        /// count and params2 read as an ANSI string. Message 3 carries its own error text. Any
        /// other number goes to OnError with getErrorMessage's text, which is empty for numbers it
        /// does not list.
        /// </summary>
        private static void CallbackFunc(Int32 device, Int32 msg, Int32 params1, IntPtr params2)
        {
            Console.WriteLine("#### " + device + ", " + msg);

            // 答题回调
            if (callback == null) return;

            if (msg == 1)
            {
                // 设备连接问题
                callback.OnError(ErrorCode.DEVICE_DISCONNECTED, "设备被拔出");
            }
            else if (msg == 2)
            {
                // 答卷 iClusterCount 表示分类 param 表示id列表字符串
                string id = Marshal.PtrToStringAnsi(params2);
                callback.OnAnswer(params1, id);
            }
            else if (msg == 3)
            {
                // DLL框架本身返回的错误代码
                string err = Marshal.PtrToStringAnsi(params2);
                callback.OnError(ErrorCode.COMMON, err);
            }
            else if (msg == 4)
            {
                string id = Marshal.PtrToStringAnsi(params2);
                callback.OnAnswer(params1, id);
            }
            else if (msg == 5)
            {
                string id = Marshal.PtrToStringAnsi(params2);
                callback.OnSign(params1, id);
            }
            else if (msg == 8)
            {
                string id = Marshal.PtrToStringAnsi(params2);
                callback.OnAnswer(params1, id);
            }
            else
            {
                callback.OnError(ErrorCode.COMMON, getErrorMessage(msg));
            }
        }

        /// <summary>
        /// Replaces any earlier callback; the new delegate is stored in a static field before it
        /// goes to native code so it outlives this call.
        /// </summary>
        public static Int32 TPEDU_SetCallback(ICallback cb)
        {
            callback = cb;
            callbackDelegate = new FUNPTR_ANSWER_CALLBACK(CallbackFunc);
            return TPEDU_SetCallbackAddr(callbackDelegate);
        }

        /// <summary>
        /// The name-based wrappers from here on share one pattern. They return -99 for a name not
        /// in deviceTable; otherwise they unbox the handle and forward it, mostly with a timeout
        /// value of 30000 passed as is, and return the native result unchanged.
        /// </summary>
        public static Int32 TPEDU_Reset(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];
            return TPEDU_Reset(device, 30000);
        }


        public static Int32 TPEDU_UpdateTime(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];
            return TPEDU_UpdateTime(device, 30000);
        }

        /// <summary>
        /// Here mode, param and timeout all come from the caller instead of being fixed.
        /// </summary>
        public static Int32 TPEDU_SetMode(string deviceName, Int32 mode, string param, Int32 timeout)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];
            return TPEDU_SetWorkMode(device, mode, param, timeout);
        }

        public static Int32 TPEDU_Start(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];
            return TPEDU_Start(device);
        }

        public static Int32 TPEDU_Stop(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];
            return TPEDU_Stop(device);
        }

        /// <summary>
        /// The native call writes into the first byte of each 4-byte array, and BitConverter reads
        /// all four bytes as one Int32. With major[0]=2, minor[0]=5 and the rest zero, a
        /// little-endian machine gives "v2.5". Any result other than 1 is returned as its number in
        /// text, for example "-3".
        /// </summary>
        public static string TPEDU_GetFirmwareVer(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return "-99";

            Int32 device = (Int32)deviceTable[deviceName];
            byte[] major = new byte[4];
            byte[] minor = new byte[4];
            Int32 ret = TPEDU_GetFirmwareVer(device, ref major[0], ref minor[0]);
            if (ret == 1)
            {
                int vMajor = BitConverter.ToInt32(major, 0);
                int vMinor = BitConverter.ToInt32(minor, 0);
                return "v" + vMajor + "." + vMinor;
            }
            else
            {
                return "" + ret;
            }
        }

        /// <summary>
        /// Does not look the name up in deviceTable, so it works with no device open; the version
        /// text is built as in TPEDU_GetFirmwareVer.
        /// </summary>
        public static string TPEDU_GetMiddlewareVer(string deviceName)
        {
            byte[] major = new byte[4];
            byte[] minor = new byte[4];
            Int32 ret = TPEDU_GetMiddlewareVer(ref major[0], ref minor[0]);
            if (ret == 1)
            {
                int vMajor = BitConverter.ToInt32(major, 0);
                int vMinor = BitConverter.ToInt32(minor, 0);
                return "v" + vMajor + "." + vMinor;
            }
            else
            {
                return "" + ret;
            }
        }

        /// <summary>
        /// Uses a timeout of 1000 rather than the 30000 the other wrappers pass.
        /// </summary>
        public static Int32 TPEDU_EnableWhitelist(string deviceName, Int32 enable)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_EnableWhitelist(device, enable, 1000);
        }

        public static Int32 TPEDU_AddtoWhitelist(string deviceName, string id)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_AddtoWhitelist(device, id, 30000);

        }

        public static Int32 TPEDU_RemovefromWhitelist(string deviceName, string id)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_RemovefromWhitelist(device, id, 30000);
        }

        /// <summary>
        /// Returns null rather than -99 for an unopened name. The native call fills up to 200
        /// slots, and zero entries are treated as empty and dropped, leaving the non-zero IDs in
        /// array order. On a native failure the message is only logged and the list is still built
        /// from the buffer.
        /// </summary>
        public static List<uint> TPEDU_GetWhitelist(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return null;

            Int32 device = (Int32)deviceTable[deviceName];

            uint[] ids = new uint[200];

            if (TPEDU_GetWhitelist(device, ids, 30000) <= 0)
            {
                Console.WriteLine("get whitelist error");
            }

            List<uint> listids = new List<uint>();
            foreach (var id in ids)
            {
                if (id > 0) listids.Add(id);
            }

            return listids;
        }

        public static Int32 TPEDU_Att_All_Start(string deviceName, string id)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_Att_All_Start(device, 30000);
        }

        public static Int32 TPEDU_Att_All_Close(string deviceName, string id)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_Att_All_Close(device, 30000);
        }

        public static Int32 TPEDU_Att_All_Init(string deviceName, string id)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_Att_All_Init(device, 30000);
        }

        /// <summary>
        /// For an unopened name it returns the defaults WhitelistStatus false and AttStatus 0.
        /// Otherwise the native return code is discarded and ds comes back with whatever the call
        /// wrote.
        /// </summary>
        public static TB_DeviceStatus TPEDU_GetDeviceStatus(string deviceName)
        {
            TB_DeviceStatus ds = new TB_DeviceStatus();
            ds.WhitelistStatus = false;
            ds.AttStatus = 0;

            if (!deviceTable.Contains(deviceName)) return ds;

            Int32 device = (Int32)deviceTable[deviceName];

            TPEDU_GetDeviceStatus(device, ref ds, 30000);

            return ds;
        }

        public static Int32 TPEDU_ConcurrentTest(string deviceName, Int32 status)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_ConcurrentTest(device, status, 30000);
        }
        public static Int32 TPEDU_AutoTest(string deviceName, Int32 status, Int32 ivterval)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_AutoTest(device, status, ivterval, 30000);
        }

        public static Int32 TPEDU_UnlockRegister(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_UnlockRegister(device, 30000);
        }

        public static Int32 TPEDU_SetReaderID(string deviceName, Int32 ReaderID)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_SetReaderID(device, ReaderID, 30000);
        }

        /// <summary>
        /// Returns the ID written through ref rather than a status code; it stays 0 if the call
        /// writes nothing.
        /// </summary>
        public static Int32 TPEDU_QueryReaderID(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            Int32 retval = 0;
            TPEDU_QueryReaderID(device, ref retval, 30000);
            return retval;
        }

        /// <summary>
        /// Passes a 100-character buffer with that same length, discards the native status and
        /// returns the buffer's text, which is empty if nothing was written.
        /// </summary>
        public static string TPEDU_About(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return "-99";

            Int32 device = (Int32)deviceTable[deviceName];
            int length = 100;
            StringBuilder str = new StringBuilder(length);
            TPEDU_About(device, str, length, 30000);

            return str.ToString();
        }

        public static Int32 TPEDU_SignIn(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_SignIn(device, 30000);
        }

        public static Int32 TPEDU_SignInClose(string deviceName)
        {
            if (!deviceTable.Contains(deviceName)) return -99;

            Int32 device = (Int32)deviceTable[deviceName];

            return TPEDU_SignInClose(device, 30000);
        }


        /// <summary>
        /// Maps native codes 0 through -11 to fixed message strings; any other code, including
        /// every positive one, gives an empty string.
        /// </summary>
        public static String getErrorMessage(int code)
        {
            switch (code)
            {
                case 0: return ("无效的设备句柄");
                case -1: return ("设备打开失败");
                case -2: return ("数据发送失败");
                case -3: return ("数据接收超时");
                case -4: return ("数据头未定义");
                case -5: return ("执行错误");
                case -6: return ("校验错误");
                case -7: return ("内存申请失败");
                case -8: return ("无效参数");
                case -9: return ("其它错误");
                case -10: return ("回调事件未定义");
                case -11: return ("该功能不支持");
                default: break;
            }
            return "";
        }
    }

}

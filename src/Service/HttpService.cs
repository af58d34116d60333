/*
 * Builds an access-log record as JSON and posts it to ServerURL.LogURL on a new background thread.
 * SendLog stores the encoded body in _postData, and HttpPost reads it there once the thread runs.
 */
using Newtonsoft.Json;
using ScreenCast.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;

namespace ScreenCast.Service
{
    class HttpService
    {
        /// <summary>
        /// Hand-off from SendLog to the posting thread; it is set to null after each attempt,
        /// whether the post succeeded or failed.
        /// </summary>
        private byte[] _postData;
        private void HttpPost()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerURL.LogURL);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = _postData.Length;	//设置上传数据长度
                var requestStream = request.GetRequestStream();
                requestStream.Write(_postData, 0, _postData.Length);
                requestStream.Close();
                // The response body is read to the end and discarded; any failure from request to
                // response is swallowed.
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var responseReader = new StreamReader(responseStream))
                {
                    responseReader.ReadToEnd();
                }
                _postData = null;
            }
            catch
            {
                _postData = null;
            }
        }

        public void PostRequestAsync()
        {
            Thread thread = new Thread(new ThreadStart(HttpPost));
            thread.Start();
        }

        public void SendLog(ClientDeviceInfo info)
        {
            var dict = new Dictionary<string, Object>();
            dict["SN"] = DeviceUtil.GetMacAddress();
            dict["PTYPE"] = "90";
            dict["PNO"] = "3.8.9";
            dict["OSVERSION"] = DeviceUtil.GetOSVersion();
            dict["TERMINAL"] = info.DeviceDescription;
            dict["OPTYPE"] = "10";
            dict["CLIENTTIME"] = DateTime.Now.ToString();
            // Optional user fields are left out of the record when null, not sent as null.
            if (info.UserId != null)
            {
                dict["USERID"] = info.UserId;
            }
            if (info.UserName != null)
            {
                dict["USERNAME"] = info.UserName;
            }
            if (info.UserTitle != null)
            {
                dict["USERTITLE"] = info.UserTitle;
            }
            Size screenSize = DeviceUtil.GetScreenSize();
            // For a 1920 by 1080 screen this gives "1920x1080/" followed by info.Resolution.
            string screen = (int)screenSize.Width + "x" + (int)screenSize.Height + "/"
                + info.Resolution;
            dict["SCREEN"] = screen;
            string jsonStr = JsonConvert.SerializeObject(dict);
            _postData = Encoding.UTF8.GetBytes(jsonStr);
            PostRequestAsync();
        }
    }
}

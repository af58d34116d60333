using System;
using Newtonsoft.Json.Linq;

namespace ScreenCast.Model
{
    class ClientDeviceInfo
    {
        public ClientDeviceInfo(JObject obj)
        {
            // keepaspect must be present and numeric; quality, audio and isvip are optional and
            // stay 0 or false when absent.
            this.KeepAspect = short.Parse((string)obj["keepaspect"]);
            string qu = (string)obj["quality"];
            if (qu != null) this.Quality = short.Parse(qu);
            string au = (string)obj["audio"];
            if (au != null) this.EnableAudio = short.Parse(au);

            this.Resolution = (string)obj["screensize"];
            this.DeviceDescription = (string)obj["devicedesc"];
            this.AppVersion = (string)obj["version"];
            this.UserId = (string)obj["userid"];
            this.UserTitle = (string)obj["usertitle"];
            this.UserName = (string)obj["username"];

            String os = (String)obj["ostype"];
            // ostype must be present; it is compared case-insensitively, and unknown values leave
            // OS at its default, iOS.
            os = os.ToLower();
            if (os == "android")
            {
                this.OS = OSType.Android;
            }
            else if (os == "ios")
            {
                this.OS = OSType.iOS;
            }
            else if (os == "ios_new")
            {
                this.OS = OSType.iOS_new;
            }

            String isVip = (string)obj["isvip"];
            if (isVip != null)
            {
                // Only "1" gives true; other numbers give false and non-numbers throw.
                this.IsVip = short.Parse(isVip) == 1;
            }
        }

        public short KeepAspect { get; set; }
        public short Quality { get; set; }
        public short EnableAudio { get; set; }
        public string DeviceDescription { get; set; }
        public string Resolution { get; set; }
        public string UserId { get; set; }
        public string UserTitle { get; set; }
        public string UserName { get; set; }
        public bool IsVip { get; set; }
        public string AppVersion { get; set; }

        public OSType OS { get; set; }
        public enum OSType
        {
            iOS = 0,
            Android = 1,
            iOS_new = 2
        }
    }
}

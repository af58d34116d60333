using Newtonsoft.Json.Linq;
using System;

namespace ScreenCast.Model
{
    class TestInfo
    {
        public TestInfo(JObject obj)
        {
            this.Id = (string)obj["id"];
            String type = (String)obj["type"];
            // Codes "03" and "04" map to modes 3 and 2, not in sequence; unknown codes leave Mode
            // null.
            if (type == "01")
            {
                this.Mode = "0";
            }
            else if (type == "02")
            {
                this.Mode = "1";
            }
            else if (type == "03")
            {
                this.Mode = "3";
            }
            else if (type == "04")
            {
                this.Mode = "2";
            }
            // optioncount must be present and numeric.
            this.OptionCount = (int)obj["optioncount"];
        }

        public String Id { get; set; }

        public int OptionCount { get; set; }

        public String Mode { get; set; }
    }
}

using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace ScreenCast.Model
{
    class ExamInfo
    {
        public ExamInfo(JArray array)
        {
            int num = array.Count();
            int[] arr = new int[num];
            // An empty array throws here, so at least one entry is required; for non-empty input
            // this slot is overwritten in the loop.
            arr[0] = num;
            for (int i = 0; i < num; i++)
            {
                int mode = 0;
                JObject obj = (JObject)array[i];
                int count = (int)obj["count"];
                String type = (String)obj["type"];
                if (type == "01")
                {
                    mode = 0;
                }
                else if (type == "02")
                {
                    mode = 1;
                }
                else if (type == "03")
                {
                    mode = 3;
                }
                else if (type == "04")
                {
                    mode = 2;
                }

                // Mode goes above bit 6 and count into the low 6 bits, so count must stay below
                // 64. Example: "02" with 5 and "04" with 10 give 69 and 138, making "2:69,138".
                arr[i] = (mode << 6) + count;
            }
            this.ExamParam = num + ":" + String.Join(",", arr);
        }
        public String ExamParam { get; set; } 
    }
}

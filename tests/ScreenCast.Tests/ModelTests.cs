using System;
using Newtonsoft.Json.Linq;
using ScreenCast.Model;
using Xunit;

namespace ScreenCast.Tests
{
    public class ClientDeviceInfoTests
    {
        [Fact]
        public void SetupDataFillsFieldsAndOptionalOnesDefault()
        {
            var info = new ClientDeviceInfo(JObject.Parse(
                "{'keepaspect':'1','quality':'2','audio':'1','screensize':'1080x1920','devicedesc':'Pixel'," +
                "'version':'6','userid':'u1','usertitle':'t','username':'n','ostype':'android','isvip':'1'}"));
            Assert.Equal(1, info.KeepAspect);
            Assert.Equal(2, info.Quality);
            Assert.Equal(1, info.EnableAudio);
            Assert.Equal("1080x1920", info.Resolution);
            Assert.Equal("Pixel", info.DeviceDescription);
            Assert.Equal("u1", info.UserId);
            Assert.Equal(ClientDeviceInfo.OSType.Android, info.OS);
            Assert.True(info.IsVip);

            var bare = new ClientDeviceInfo(JObject.Parse("{'keepaspect':'0','ostype':'ios'}"));
            Assert.Equal(0, bare.Quality);
            Assert.Equal(0, bare.EnableAudio);
            Assert.False(bare.IsVip);
            Assert.Null(bare.UserId);
        }

        [Fact]
        public void KeepAspectAndOsTypeAreRequired()
        {
            Assert.Throws<ArgumentNullException>(() => new ClientDeviceInfo(JObject.Parse("{'ostype':'ios'}")));
            Assert.Throws<NullReferenceException>(() => new ClientDeviceInfo(JObject.Parse("{'keepaspect':'0'}")));
        }

        [Theory]
        [InlineData("ANDROID", "Android")]
        [InlineData("iOS", "iOS")]
        [InlineData("IOS_New", "iOS_new")]
        [InlineData("windows", "iOS")]
        public void OsTypeIgnoresCaseAndUnknownStaysIos(string ostype, string expected)
        {
            var info = new ClientDeviceInfo(new JObject { ["keepaspect"] = "0", ["ostype"] = ostype });
            Assert.Equal(expected, info.OS.ToString());
        }

        [Fact]
        public void IsVipIsTrueOnlyForOne()
        {
            Func<string, ClientDeviceInfo> parse = vip =>
                new ClientDeviceInfo(new JObject { ["keepaspect"] = "0", ["ostype"] = "ios", ["isvip"] = vip });
            Assert.False(parse("2").IsVip);
            Assert.Throws<FormatException>(() => parse("yes"));
        }
    }

    public class TestInfoTests
    {
        [Theory]
        [InlineData("01", "0")]
        [InlineData("02", "1")]
        [InlineData("03", "3")]
        [InlineData("04", "2")]
        [InlineData("05", null)]
        public void TypeCodeMapsToReceiverMode(string type, string mode)
        {
            var info = new TestInfo(new JObject { ["id"] = "t1", ["type"] = type, ["optioncount"] = 4 });
            Assert.Equal(mode, info.Mode);
            Assert.Equal("t1", info.Id);
            Assert.Equal(4, info.OptionCount);
        }

        [Fact]
        public void OptionCountIsRequired()
        {
            Assert.ThrowsAny<ArgumentException>(() => new TestInfo(new JObject { ["type"] = "01" }));
        }
    }

    public class ExamInfoTests
    {
        [Fact]
        public void QuestionsBecomeCountAndModeCodes()
        {
            var exam = new ExamInfo(JArray.Parse(
                "[{'type':'01','count':3},{'type':'02','count':5},{'type':'03','count':1},{'type':'04','count':10}]"));
            Assert.Equal("4:3,69,193,138", exam.ExamParam);
        }

        [Fact]
        public void EmptyExamIsRejected()
        {
            Assert.Throws<IndexOutOfRangeException>(() => new ExamInfo(new JArray()));
        }
    }
}

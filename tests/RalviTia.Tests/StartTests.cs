using RalviTia.common;
using RalviTia.proxy;
using System;
using System.IO;
using Xunit;

// AppConfig and the program's .config file are shared by every test class
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalviTia.Tests
{
    public class StartTests
    {
        [Fact]
        public void AppConfigHelperKeepsAValueAcrossAFreshRead()
        {
            string value = Guid.NewGuid().ToString();
            AppConfigHelper.SetVal("choose_line", value);
            Assert.Equal(value, AppConfigHelper.GetVal("choose_line", ""));
            Assert.Equal("fallback", AppConfigHelper.GetVal("no_such_key", "fallback"));
        }

        [Fact]
        public void StartXrayThrowsFileNotFoundWhenXrayIsMissing()
        {
            string xrayPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "xray.exe");
            Assert.Throws<FileNotFoundException>(() => XrayHandler.StartXray(xrayPath, "config.json"));
        }
    }
}

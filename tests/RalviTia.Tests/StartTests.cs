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
        public void StartXrayThrowsFileNotFoundWhenXrayIsMissing()
        {
            string xrayPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "xray.exe");
            Assert.Throws<FileNotFoundException>(() => XrayHandler.StartXray(xrayPath, "config.json"));
        }
    }
}

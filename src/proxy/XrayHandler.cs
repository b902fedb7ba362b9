/*
 * Runs one xray process at a time. Each start checks that the executable exists, ends and waits
 * for any earlier process this class started, then launches xray run -c with the config path
 * quoted and no window.
 */
using System.Diagnostics;
using System.IO;

namespace RalviTia.proxy
{
    public class XrayHandler
    {
        private static Process xrayProcess;

        public static void StartXray(string xrayPath, string configPath)
        {
            if (!File.Exists(xrayPath))
            {
                throw new FileNotFoundException("xray not found", xrayPath);
            }
            // 结束之前启动的 xray
            if (xrayProcess != null && !xrayProcess.HasExited)
            {
                xrayProcess.Kill();
                xrayProcess.WaitForExit();
            }
            xrayProcess = Process.Start(new ProcessStartInfo
            {
                FileName = xrayPath,
                Arguments = $"run -c \"{configPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(xrayPath)
            });
        }
    }
}

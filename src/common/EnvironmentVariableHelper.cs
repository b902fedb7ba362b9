/*
 * Sets a variable for the running process only; nothing is written to the user or machine
 * environment.
 */
using System;

namespace RalviTia.common
{
    public class EnvironmentVariableHelper
    {
        // 只对本进程生效，由它启动的 xray 继承
        public static void SetProcessEnvironmentVariable(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
        }
    }
}

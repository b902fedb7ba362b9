/*
 * Gives a random GUID kept as key_uuid in the exe config; nothing comes from the hardware, so a
 * new config file means a new id.
 */
using System;

namespace RalviTia.common
{
    public class DeviceInfo
    {
        // 本机的 UUID：第一次生成后保存，同一台机器总是发送同一个 macid
        public static string GetComputerUUID()
        {
            string uuid = AppConfigHelper.GetVal("key_uuid", "");
            if (string.IsNullOrEmpty(uuid))
            {
                uuid = Guid.NewGuid().ToString();
                AppConfigHelper.SetVal("key_uuid", uuid);
            }
            return uuid;
        }
    }
}

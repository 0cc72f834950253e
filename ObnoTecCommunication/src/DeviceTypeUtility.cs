using System.Text.RegularExpressions;

namespace ObnoTec.Communication
{
    public static class DeviceTypeUtility
    {
        /// <summary>
        /// The readable name of a device type: MyoPlus2Pro gives "Myo Plus 2 Pro".
        /// </summary>
        public static string GetDeviceName(DeviceType deviceType)
        {
            return Regex.Replace(deviceType.ToString(), "(?<=[a-z])(?=[A-Z0-9])|(?<=[0-9])(?=[A-Z])", " ");
        }
    }
}

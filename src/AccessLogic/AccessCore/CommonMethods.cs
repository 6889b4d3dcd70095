using System;

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// Conversions shared by the access classes.
    /// </summary>
    public static class CommonMethods
    {
        /// <summary>
        /// Site prefix that INEM devices put before the employee number.
        /// </summary>
        private const int InemDevicePrefix = 100000;

        /// <summary>
        /// Converts the number read on an INEM device (site prefix + employee number) to the employee number.
        /// </summary>
        public static int ConvertDeviceToInemNumber(int deviceNumber)
        {
            return deviceNumber > InemDevicePrefix ? deviceNumber - InemDevicePrefix : deviceNumber;
        }

        /// <summary>
        /// Converts an employee number to the number enrolled on an INEM device (site prefix + employee number).
        /// </summary>
        public static int ConvertInemToDeviceNumber(int inemNumber)
        {
            return InemDevicePrefix + inemNumber;
        }

        /// <summary>
        /// Converts the number read on a device to the Lanvotix employee number (the number without the site prefix).
        /// </summary>
        public static int ConvertDeviceToLanvotixNumber(int deviceNumber)
        {
            return deviceNumber % InemDevicePrefix;
        }

        /// <summary>
        /// Converts a value to an integer, or gives the default value when it is not one.
        /// </summary>
        public static int ConvertToInt32(object value, int defaultValue)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}

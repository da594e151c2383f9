namespace Configurator.Helpers
{
    public static class ConnectionHelper
    {
        /// <summary>
        /// Two setups, selected by register 109, exist on fvc1 and fvc3 only.
        /// </summary>
        public static bool IsExistTwoSetups(Device device)
        {
            return device.DeviceType == DeviceType.fvc1 || device.DeviceType == DeviceType.fvc3;
        }
    }
}

/*
 * Declares fixed register addresses as enum values, grouped in one region.
 */
namespace MSP430BSL
{
    public enum ModbusRegisterAddresses
    {
        #region MSP430 Type

        Version = 3584,

        RadioUsage = 3586,

        ModbusTimeout = 3601,

        Page = 3607,

        #endregion
    }
}

/*
 * Power-setting modes for a system LED; Invalid is -1, the rest count from zero.
 */
namespace Configurator.Features
{
    public enum SystemLedPowerSettingsModeEnum
    {
        Invalid = -1,
        OnBattery,
        PluggedIn,
        Linked
    };
}

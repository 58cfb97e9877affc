// Stand-ins for host contract namespaces that src/ files import but take no type from. Each
// namespace exists in the host's libraries; here it holds one empty marker type so that the
// imports resolve.
namespace Common.Extensions
{
    public static class ExtensionsNamespace
    {
    }
}

namespace Contract.ChromaSDK
{
    public static class ChromaSDKNamespace
    {
    }
}

namespace Contract.LightingEffects
{
    public static class LightingEffectsNamespace
    {
    }
}

namespace Contract.Macro
{
    public static class MacroNamespace
    {
    }
}

namespace Contract.System.Wattage
{
    public static class WattageNamespace
    {
    }
}

namespace Contract.DeviceFeature.Identification
{
    public static class IdentificationNamespace
    {
    }
}

// Stand-in for the maker's common models library (IDEA.CommonModels), which no registry serves:
// only the members that IDEA.Vision.Lighting calls.
namespace IDEA.CommonModels
{
    public enum LightingControlType
    {
        LAMP_CONTROLLER_SERIAL
    }
}

namespace IDEA.CommonModels.Interfaces
{
    public interface IVisionLightingDevice
    {
        bool IsConnected { get; }
        string Conn { get; }
        void Connect();
        void Kill();
        void SetOffState();
        bool ApplyPatternSet(IEnumerable<IVisionLightingPattern> patterns, bool arePercentageValues, out IEnumerable<IVisionLightingPattern> appliedPatternSet);
        string GenerateEmptyPatternString(int? address);
    }

    public interface IVisionLightingPattern
    {
        int? Address { get; }
        string Pattern { get; }
    }

    public interface IVisionLightingScene
    {
        IEnumerable<IVisionLightingPattern> Presets { get; }
        bool ArePercentageValues { get; }
    }

    public interface IVisionLightingDeviceDefinition
    {
        string Name { get; }
        string Conn { get; }
        LightingControlType Type { get; }
    }
}

/*
 * Contract for a service that registers and deregisters lighting devices by definition. It can
 * apply a scene to a device or add a state request for one, and it can turn a device off.
 */
using IDEA.CommonModels.Interfaces;

namespace IDEA.Vision.Lighting.Interfaces;
public interface IVisionLightingService
{
    int Count { get; }
    void RegisterDevice(IVisionLightingDeviceDefinition controllerDefinition, bool openDevice = true);
    void DeregisterDevice(IVisionLightingDeviceDefinition controllerDefinition);
    void DeregisterAllDevices();
    void AddLightingStateRequest(IVisionLightingDeviceDefinition controllerDefinition, IVisionLightingScene scene);
    void ApplyLightingScene(IVisionLightingDeviceDefinition controllerDefinition, IVisionLightingScene scene);
    void TurnOffLightingDevice(IVisionLightingDeviceDefinition controllerDefinition);
}

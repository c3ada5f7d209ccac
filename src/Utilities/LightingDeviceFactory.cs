/*
 * Turns a lighting device definition into a concrete device object: the connection string is
 * trimmed and must not be empty, and only the serial lamp controller type is built, with every
 * other type failing with InvalidOperationException.
 */
using System.Runtime.Versioning;

using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;

namespace IDEA.Vision.Lighting.Utilities;

[SupportedOSPlatform("windows")]
public static class LightingDeviceFactory
{
    public static IVisionLightingDevice CreateLightingDevice(IVisionLightingDeviceDefinition lightingController)
    {
        var name = lightingController.Name;
        var conn = lightingController.Conn;
        var type = lightingController.Type;

        // Trimming makes a whitespace-only connection empty so it is rejected below; a null
        // connection stays null and is rejected too.
        conn = conn?.Trim();

        if (string.IsNullOrEmpty(conn)) {
            throw new InvalidOperationException($"Empty connection string for Lamp: {name}({conn}).");
        }

        IVisionLightingDevice lampController;
        switch (type) {

            case LightingControlType.LAMP_CONTROLLER_SERIAL:
                lampController = new VisionLampController(conn, 921600, 5);
                break;

            default:
                throw new InvalidOperationException($"Lamp type '{type}' is not supported.");
        }

        return lampController;
    }
}

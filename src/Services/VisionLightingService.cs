/*
 * Serializes commands to lighting devices: callers register devices keyed by their connection
 * string, then either enqueue a request that a background worker started in the constructor
 * applies, or apply a scene directly on their own thread. Both paths meet in
 * ApplyLightingSceneBase, which finds the registered applier, connects it if needed, and then,
 * under a shared mutex, either applies the scene or switches the device off. The applier list is
 * guarded by locking on the list itself. The request queue holds one item, so the worker handles
 * requests one at a time with a short pause after each.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Vision.Lighting.Applier;
using IDEA.Vision.Lighting.Interfaces;
using IDEA.Vision.Lighting.Utilities;

using Serilog;

using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace IDEA.Vision.Lighting.Services;

[SupportedOSPlatform("windows")]
public class VisionLightingService : IVisionLightingService
{
    /// <summary>
    /// With a bound of one, at most one request waits in the queue; AddLightingRequest uses TryAdd,
    /// which then returns false at once instead of blocking, so a request made while another is
    /// still pending is discarded.
    /// </summary>
    private const int _requestCapacity = 1;
    /// <summary>
    /// Pause the worker takes after each queued request, so consecutive queued commands reach the
    /// devices at least 5 ms apart.
    /// </summary>
    private const int _interCommandDelayInMillis = 5;

    /// <summary>
    /// All calls to lighting device sets are handled here with a simple thread within a mutex, so as to not overload the commands and interfer with other
    /// </summary>
    protected Task _lightingTask;

    /// <summary>
    /// Holds all connected / disconnected lighting devices, organized in this case on a list.
    /// 
    /// A unique ID such as the IP, IP:Port or USB can be used as the ID to be able to call for Turn On or Apply Scene.
    /// The worker looks devices up while callers register and deregister them, so every lookup and change of the list locks it.
    /// </summary>
    private List<LightingSceneApplier> LightingSceneAppliers { get; }
    public int Count => LightingSceneAppliers.Count;

    /// <summary>
    /// Request collector, this is a queue of calls made to this class, put here within thread to not overload and send commands to lighting.
    /// </summary>
    public BlockingCollection<VisionLightingRequest> LightingRequestCollector { get; set; }
    /// <summary>
    /// Held around every ApplyScene or SetOffState call, so a direct ApplyLightingScene on a
    /// caller's thread and the queued work on the worker thread never drive a device at the same
    /// time.
    /// </summary>
    private readonly Mutex _sceneApplicationMutex;

    public VisionLightingService()
    {
        LightingSceneAppliers = new();
        LightingRequestCollector = new(_requestCapacity);
        _sceneApplicationMutex = new();

        // The worker starts as soon as the service is constructed and loops for its whole
        // lifetime, blocking in Take while the queue is empty.
        _lightingTask = Task.Run(LightingRequestTasks);
    }

    /// <param name="openDevice">If set to true, will immediately connect to device.</param>
    public void RegisterDevice(IVisionLightingDeviceDefinition lightingController, bool openDevice = true)
    {
        if (lightingController == null) throw new ArgumentNullException(nameof(lightingController));

        // Devices are identified by connection, so registering a second definition with the same
        // connection is ignored rather than creating another applier.
        bool IsDeviceAlreadyRegistered()
            => LightingSceneAppliers.Any(s => s.HasSameConnection(lightingController.Conn));

        lock (LightingSceneAppliers) {
            if (IsDeviceAlreadyRegistered())
                return;

            var lightingDevice = LightingDeviceFactory.CreateLightingDevice(lightingController);
            var sceneApplier = new LightingSceneApplier(lightingDevice);
            LightingSceneAppliers.Add(sceneApplier);

            // Connect runs after the applier is added, so if it throws, the device stays
            // registered and a later lookup with attemptToConnect tries ConnectIfMissing.
            if (openDevice) lightingDevice.Connect();
        }
    }

    public void DeregisterDevice(IVisionLightingDeviceDefinition controllerDefinition)
    {
        lock (LightingSceneAppliers) {
            // The lookup locks the same list again; Monitor locks are reentrant, so this succeeds,
            // and attemptToConnect false keeps a deregistration from opening a connection just to
            // close it.
            bool deviceFound = TryGetRegisteredLightingDeviceData(controllerDefinition, out var lightingDevice, attemptToConnect: false);
            if (!deviceFound) return;

            if (lightingDevice.IsConnected) {
                try {
                    lightingDevice.KillIfConnected();
                }
                catch (Exception e) {
                    Log.Error(e, "An error occurred while killing device with connection '{Conn}'.", lightingDevice.Conn);
                }
            }
            // Removal happens even when killing failed, so an error while closing does not leave
            // the entry in the list.
            LightingSceneAppliers.Remove(lightingDevice);
        }
    }

    public void DeregisterAllDevices()
    {
        lock (LightingSceneAppliers) {
            foreach (var lightingDevice in LightingSceneAppliers) {
                if (lightingDevice.IsConnected) {
                    try {
                        lightingDevice.KillIfConnected();
                    }
                    catch (Exception e) {
                        Log.Error(e, "An error occurred while killing device with connection '{Conn}'.", lightingDevice.Conn);
                    }
                }
            }

            // Cleared only after the loop, since changing the list while enumerating it would
            // throw.
            LightingSceneAppliers.Clear();
        }
    }

    public void TurnOffLightingDevice(IVisionLightingDeviceDefinition controllerDefinition)
    {
        if (controllerDefinition == null) throw new ArgumentNullException(nameof(controllerDefinition));

        // A request without a scene is turned into SetOffState by ApplyLightingSceneBase.
        AddLightingRequest(controllerDefinition);
    }

    /// <summary>
    /// Runs synchronously on the caller's thread and skips the queue and its delay; exceptions from
    /// TryGetRegisteredLightingDeviceData, such as for an empty Conn, reach the caller.
    /// </summary>
    public void ApplyLightingScene(IVisionLightingDeviceDefinition controllerDefinition, IVisionLightingScene scene)
        => ApplyLightingSceneBase(controllerDefinition, scene);

    public void AddLightingStateRequest(IVisionLightingDeviceDefinition controllerDefinition, IVisionLightingScene scene)
    {
        if (controllerDefinition == null) throw new ArgumentNullException(nameof(controllerDefinition));
        if (scene == null) throw new ArgumentNullException(nameof(scene));

        AddLightingRequest(controllerDefinition, scene);
    }

    private void AddLightingRequest(IVisionLightingDeviceDefinition controllerDefinition, IVisionLightingScene? scene = null)
    {
        var request = new VisionLightingRequest(controllerDefinition, scene);
        LightingRequestCollector.TryAdd(request);
    }

    public record VisionLightingRequest(
            IVisionLightingDeviceDefinition ControllerDefinition,
            IVisionLightingScene? Scene
        );

    private void LightingRequestTasks()
    {
        while (true) {
            try {
                // Take blocks until a request arrives; the record deconstructs positionally into
                // its definition and optional scene.
                var (controllerDefinition, scene) = LightingRequestCollector.Take();
                ApplyLightingSceneBase(controllerDefinition, scene);
                Thread.Sleep(_interCommandDelayInMillis);
            }
            catch (Exception e) {
                // Any failure, including argument exceptions from the lookup, is logged and the
                // loop keeps serving later requests.
                Log.Error(e, "An error occurred while applying scene: {Message}", e.Message);
            }
        }
    }

    private void ApplyLightingSceneBase(IVisionLightingDeviceDefinition controllerDefinition, IVisionLightingScene? scene)
    {
        // Unlike the public entry points, a null definition is ignored silently here.
        if (controllerDefinition == null) return;
        string conn = controllerDefinition.Conn;

        bool deviceFound = TryGetRegisteredLightingDeviceData(controllerDefinition, out var lightingDevice);
        if (deviceFound == false) {
            Log.Error("Could not find any registered lighting device with the connection \"{Connection}\"", conn);
            return;
        }


        _sceneApplicationMutex.WaitOne();
        try {
            // A null scene, null presets or an empty preset list all mean off: a
            // TurnOffLightingDevice request with no scene reaches SetOffState, while a scene with
            // one preset goes to ApplyScene.
            if (scene == null || scene.Presets == null || scene.Presets.Any() == false) {
                lightingDevice!.SetOffState();
                return;
            }

            lightingDevice!.ApplyScene(scene, scene.ArePercentageValues);
        }
        finally {
            // Released in finally so an exception from the device does not leave the mutex held
            // and block every later scene.
            _sceneApplicationMutex.ReleaseMutex();
        }
    }

    private bool TryGetRegisteredLightingDeviceData(IVisionLightingDeviceDefinition controllerDefinition,
        out LightingSceneApplier? lighting,
        bool attemptToConnect = true)
    {
        if (controllerDefinition == null) throw new ArgumentNullException(nameof(controllerDefinition));
        if (string.IsNullOrWhiteSpace(controllerDefinition.Conn)) throw new ArgumentException($"'{nameof(controllerDefinition.Conn)}' cannot be null or whitespace.", nameof(controllerDefinition));

        string connection = controllerDefinition.Conn;

        lock (LightingSceneAppliers) {
            lighting = LightingSceneAppliers.Find(s => s.HasSameConnection(connection));
            if (lighting == null) {
                return false;
            }

            // An unconnected device found in the list is connected on demand; a connection failure
            // is logged and reported as not found, so callers skip the command.
            if (!lighting.IsConnected && attemptToConnect) {
                try {
                    lighting.ConnectIfMissing();
                }
                catch (Exception e) {
                    Log.Error(e, "Could not connect with lighting device with connection string '{Conn}'.", connection);
                    return false;
                }
            }

            return true;
        }
    }
}

using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Vision.Lighting.Services;

using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var lamp = new LampDefinition("Ring light", "COM3", LightingControlType.LAMP_CONTROLLER_SERIAL);
var service = new VisionLightingService();

service.RegisterDevice(lamp);
Console.WriteLine($"Registered controllers: {service.Count}");

// The first scene goes out whole; the second keeps address 2, adds 3 and switches 1 off.
service.ApplyLightingScene(lamp, new LampScene([new LampPattern(1, "80"), new LampPattern(2, "40")]));
service.ApplyLightingScene(lamp, new LampScene([new LampPattern(2, "60"), new LampPattern(3, "20")]));

// The queue holds one request at a time, so the worker gets a moment after each call.
service.AddLightingStateRequest(lamp, new LampScene([new LampPattern(2, "100")]));
Thread.Sleep(500);
service.TurnOffLightingDevice(lamp);
Thread.Sleep(500);

service.DeregisterAllDevices();
Console.WriteLine($"Registered controllers: {service.Count}");
Log.CloseAndFlush();

record LampDefinition(string Name, string Conn, LightingControlType Type) : IVisionLightingDeviceDefinition;
record LampPattern(int? Address, string Pattern) : IVisionLightingPattern;
record LampScene(IEnumerable<IVisionLightingPattern> Presets, bool ArePercentageValues = true) : IVisionLightingScene;

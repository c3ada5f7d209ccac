using System.Collections.Concurrent;

using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Vision.Lighting.Services;

using Serilog;
using Serilog.Core;
using Serilog.Events;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IDEA.Vision.Lighting.Tests;

public class VisionLightingServiceTests : ILogEventSink
{
    record Definition(string Name, string Conn, LightingControlType Type) : IVisionLightingDeviceDefinition;
    record LampPattern(int? Address, string Pattern) : IVisionLightingPattern;
    record Scene(IEnumerable<IVisionLightingPattern> Presets, bool ArePercentageValues = true) : IVisionLightingScene;

    readonly ConcurrentQueue<LogEvent> events = new();
    readonly VisionLightingService service = new();
    readonly Definition com3 = new("Lamp", "COM3", LightingControlType.LAMP_CONTROLLER_SERIAL);

    public VisionLightingServiceTests()
    {
        // Log.Logger is static, so a parallel test would log into this sink too; the assembly
        // attribute above runs tests one at a time.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(this).CreateLogger();
    }

    /// <summary>
    /// Events can arrive from the service's worker while a test reads the queue, hence the
    /// ConcurrentQueue.
    /// </summary>
    void ILogEventSink.Emit(LogEvent logEvent) => events.Enqueue(logEvent);

    static Scene SceneOf(params (int? Address, string Pattern)[] patterns)
        => new(patterns.Select(s => new LampPattern(s.Address, s.Pattern)).ToList());

    /// <summary>
    /// A null value reads as "", and a property that is not a ScalarValue makes the cast throw.
    /// </summary>
    static string Value(LogEvent e, string name) => ((ScalarValue)e.Properties[name]).Value?.ToString() ?? "";

    /// <summary>
    /// What the stand-in controller on <paramref name="conn"/> did, in order: "open", "closed",
    /// "off", or "address=pattern" for each write.
    /// </summary>
    List<string> Steps(string conn = "COM3") => events
        .Where(e => e.Properties.ContainsKey("Conn") && Value(e, "Conn") == conn)
        .Select(e => e.Properties.ContainsKey("Pattern") ? $"{Value(e, "Address")}={Value(e, "Pattern")}"
            : e.MessageTemplate.Text.Contains("off") ? "off"
            : e.MessageTemplate.Text.Contains("open") ? "open" : "closed")
        .ToList();

    IEnumerable<LogEvent> Errors() => events.Where(e => e.Level == LogEventLevel.Error);

    /// <summary>
    /// Polls for up to 20 seconds until the steps match exactly; on timeout the message lists the
    /// steps seen.
    /// </summary>
    void WaitForSteps(params string[] expected)
        => Assert.True(SpinWait.SpinUntil(() => Steps().SequenceEqual(expected), TimeSpan.FromSeconds(20)),
            $"Steps: {string.Join(", ", Steps())}");

    [Fact]
    public void RegisterDevice_OpensTheControllerOnceForItsConnection()
    {
        service.RegisterDevice(com3);
        service.RegisterDevice(com3 with { Name = "Other" });
        service.RegisterDevice(new Definition("Closed", "COM4", LightingControlType.LAMP_CONTROLLER_SERIAL), openDevice: false);

        // The second COM3 definition differs only by name and adds nothing, and COM4 with
        // openDevice false is counted but not opened; as only one event is logged at all, the baud
        // rate is the one the service picks.
        Assert.Equal(2, service.Count);
        Assert.Equal(new[] { "open" }, Steps());
        Assert.Equal("921600", Value(events.Single(), "BaudRate"));
        Assert.Empty(Steps("COM4"));
    }

    [Fact]
    public void RegisterDevice_ThrowsForAnEmptyConnectionOrAnUnsupportedType()
    {
        // Whitespace-only connections and undefined enum values both throw and leave no device
        // behind.
        Assert.Throws<InvalidOperationException>(() => service.RegisterDevice(com3 with { Conn = "  " }));
        Assert.Throws<InvalidOperationException>(() => service.RegisterDevice(com3 with { Type = (LightingControlType)99 }));
        Assert.Equal(0, service.Count);
    }

    [Fact]
    public void ApplyLightingScene_SendsTheFirstSceneWhole()
    {
        service.RegisterDevice(com3);

        service.ApplyLightingScene(com3, SceneOf((1, "10"), (2, "20")));

        Assert.Equal(new[] { "open", "1=10", "2=20" }, Steps());
    }

    [Fact]
    public void ApplyLightingScene_DiffsLaterScenes_SharedThenNewThenOffForRemoved()
    {
        service.RegisterDevice(com3);
        service.ApplyLightingScene(com3, SceneOf((1, "10"), (2, "20")));

        // From {1:10, 2:20} to {3:30, 2:25}: shared address 2 is written first though listed
        // second, then new address 3, then removed address 1 gets the controller's empty pattern
        // "0".
        service.ApplyLightingScene(com3, SceneOf((3, "30"), (2, "25")));

        Assert.Equal(new[] { "open", "1=10", "2=20", "2=25", "3=30", "1=0" }, Steps());
    }

    [Fact]
    public void ApplyLightingScene_GeneralPatternOverrides_AndTheNextAddressedSceneSwitchesOffFirst()
    {
        service.RegisterDevice(com3);
        service.ApplyLightingScene(com3, SceneOf((1, "10")));

        // With general patterns present, only the last one, 50, is sent and addressed 2 and 3 are
        // dropped; the next addressed scene expects an off before 2=20.
        service.ApplyLightingScene(com3, SceneOf((2, "20"), (null, "40"), (null, "50"), (3, "30")));
        service.ApplyLightingScene(com3, SceneOf((2, "20")));

        Assert.Equal(new[] { "open", "1=10", "all=50", "off", "2=20" }, Steps());
    }

    [Fact]
    public void ApplyLightingScene_InactiveAddressesLogAnError_AndNoneAppliedSwitchesOff()
    {
        service.RegisterDevice(com3);

        // Address 9 is outside what the controller accepts, so nothing applies: expected are an
        // off and an error whose Count is 1.
        service.ApplyLightingScene(com3, SceneOf((9, "90")));
        Assert.Equal(new[] { "open", "off" }, Steps());

        // Only 1=10 applies, after an off; the error's Count is 2, one per rejected address.
        service.ApplyLightingScene(com3, SceneOf((1, "10"), (8, "80"), (9, "90")));
        Assert.Equal(new[] { "open", "off", "off", "1=10" }, Steps());
        Assert.Equal(new[] { "1", "2" }, Errors().Select(e => Value(e, "Count")));
    }

    [Fact]
    public void ApplyLightingScene_EmptySceneSwitchesOff_AndAnUnknownDefinitionLogsAnError()
    {
        service.RegisterDevice(com3);
        service.ApplyLightingScene(com3, SceneOf((1, "10")));

        // An empty scene switches off; a connection never registered writes nothing on COM3 and
        // logs one error naming COM9.
        service.ApplyLightingScene(com3, SceneOf());
        service.ApplyLightingScene(com3 with { Conn = "COM9" }, SceneOf((1, "10")));

        Assert.Equal(new[] { "open", "1=10", "off" }, Steps());
        Assert.Contains("COM9", Assert.Single(Errors()).RenderMessage());
    }

    [Fact]
    public void AddLightingStateRequest_TheWorkerAppliesTheQueuedScene()
    {
        service.RegisterDevice(com3);

        // The worker applies the request later, so the test waits rather than asserting at once.
        service.AddLightingStateRequest(com3, SceneOf((1, "10")));

        WaitForSteps("open", "1=10");
    }

    [Fact]
    public void AddLightingStateRequest_ThrowsForANullDefinitionOrScene()
    {
        Assert.Throws<ArgumentNullException>(() => service.AddLightingStateRequest(null!, SceneOf((1, "10"))));
        Assert.Throws<ArgumentNullException>(() => service.AddLightingStateRequest(com3, null!));
    }

    [Fact]
    public void TurnOffLightingDevice_TheWorkerSwitchesTheControllerOff()
    {
        service.RegisterDevice(com3);
        service.ApplyLightingScene(com3, SceneOf((1, "10")));

        service.TurnOffLightingDevice(com3);

        WaitForSteps("open", "1=10", "off");
    }

    [Fact]
    public void DeregisterDevice_ClosesAndRemovesOnlyThatController()
    {
        var com4 = com3 with { Conn = "COM4" };
        service.RegisterDevice(com3);
        service.RegisterDevice(com4);

        service.DeregisterDevice(com3);

        Assert.Equal(1, service.Count);
        Assert.Equal(new[] { "open", "closed" }, Steps());
        Assert.Equal(new[] { "open" }, Steps("COM4"));
    }

    [Fact]
    public void DeregisterAllDevices_ClosesEveryControllerAndEmptiesTheList()
    {
        var com4 = com3 with { Conn = "COM4" };
        service.RegisterDevice(com3);
        service.RegisterDevice(com4);

        service.DeregisterAllDevices();

        Assert.Equal(0, service.Count);
        Assert.Equal(new[] { "open", "closed" }, Steps());
        Assert.Equal(new[] { "open", "closed" }, Steps("COM4"));
    }
}

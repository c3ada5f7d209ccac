// Stand-in for the serial lamp controller of the maker's hardware library (IDEA.Hardware), a device
// that no machine here has: no port is opened. Lamps answer on addresses 1 to addressCount, and
// every write is logged from the patterns it was given.
using IDEA.CommonModels.Interfaces;

using Serilog;

namespace IDEA.Hardware.Devices;

public class VisionLampController : IVisionLightingDevice
{
    readonly string conn;
    public string Conn => conn;

    bool isConnected;
    public bool IsConnected => isConnected;

    readonly int baudRate;
    readonly int addressCount;

    public VisionLampController(string conn, int baudRate, int addressCount)
    {
        this.conn = conn;
        this.baudRate = baudRate;
        this.addressCount = addressCount;
    }

    public void Connect()
    {
        isConnected = true;
        Log.Information("Lamp controller {Conn} open at {BaudRate} baud.", Conn, baudRate);
    }

    public void Kill()
    {
        isConnected = false;
        Log.Information("Lamp controller {Conn} closed.", Conn);
    }

    public void SetOffState()
    {
        ThrowIfClosed();
        Log.Information("Lamp controller {Conn}: all lamps off.", Conn);
    }

    /// <summary>
    /// Applies, in order, each pattern for all lamps (no address) or for an address that answers;
    /// the others are left out of the applied set.
    /// </summary>
    public bool ApplyPatternSet(IEnumerable<IVisionLightingPattern> patterns, bool arePercentageValues, out IEnumerable<IVisionLightingPattern> appliedPatternSet)
    {
        ThrowIfClosed();
        List<IVisionLightingPattern> requested = patterns.ToList();
        List<IVisionLightingPattern> applied = requested
            .Where(s => s.Address == null || (s.Address >= 1 && s.Address <= addressCount))
            .ToList();
        foreach (IVisionLightingPattern pattern in applied)
            Log.Information("Lamp controller {Conn} address {Address}: {Pattern} (percentage values: {ArePercentageValues}).",
                Conn, pattern.Address?.ToString() ?? "all", pattern.Pattern, arePercentageValues);

        appliedPatternSet = applied;
        return applied.Count == requested.Count;
    }

    public string GenerateEmptyPatternString(int? address) => "0";

    void ThrowIfClosed()
    {
        if (!IsConnected)
            throw new InvalidOperationException($"Lamp controller {Conn} is not open.");
    }
}

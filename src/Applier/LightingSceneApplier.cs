/*
 * Applies lighting scenes to one device and keeps the pattern set the device last reported as
 * applied. ApplyScene compares a scene's presets with that stored set through
 * GetApplicablePresets, which returns an ApplicablePatternSetData holding the patterns to send and
 * whether the device must be switched off first. Connecting, killing or switching off the device
 * clears the stored set. The next scene is then sent with its presets unchanged instead of being
 * compared.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.Vision.Lighting.Utilities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IDEA.Vision.Lighting.Applier;
internal record LightingSceneApplier
{
    readonly IVisionLightingDevice device;
    protected IVisionLightingDevice Device => device;

    /// <summary>
    /// True only when the device reported every pattern of the last ApplyScene call as applied.
    /// </summary>
    bool lastPatternSetFullyApplied;
    protected bool LastPatternSetFullyApplied
    {
        get => lastPatternSetFullyApplied;
        private set => lastPatternSetFullyApplied = value;
    }

    /// <summary>
    /// Patterns the device reported as applied. Null means there is nothing to compare against, so
    /// ApplyScene sends the next scene's presets unchanged.
    /// </summary>
    IEnumerable<IVisionLightingPattern> appliedPatternSet;
    protected IEnumerable<IVisionLightingPattern> AppliedPatternSet
    {
        get => appliedPatternSet;
        private set => appliedPatternSet = value;
    }

    /// <summary>
    /// Device's connection status
    /// </summary>
    public bool IsConnected => Device.IsConnected;

    public string Conn => Device.Conn;

    public LightingSceneApplier(IVisionLightingDevice device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        this.device = device;
    }

    /// <summary>
    /// Attempts to establish a connection for this device.
    /// </summary>
    public void ConnectIfMissing()
    {
        if (Device.IsConnected) return;
        Device.Connect();
        // Clearing here means the next scene is not compared against a state recorded before this
        // connection.
        CleanPatternSetProperties();
    }

    public void KillIfConnected()
    {
        if (!Device.IsConnected) return;
        Device.Kill();
        CleanPatternSetProperties();
    }

    public bool HasSameConnection(string conn) => Device.Conn.Equals(conn);

    public void SetOffState()
    {
        Device.SetOffState();
        CleanPatternSetProperties();
    }

    private void CleanPatternSetProperties()
    {
        AppliedPatternSet = null;
        LastPatternSetFullyApplied = false;
    }

    public void ApplyScene(IVisionLightingScene scene, bool arePercentageValues)
    {
        // Without a stored set, the presets go out as they are and no off step is taken. Otherwise
        // they are reduced against the last applied set.
        ApplicablePatternSetData newPatternSetData = AppliedPatternSet != null
            ? GetApplicablePresets(Device, AppliedPatternSet, scene?.Presets)
            : new(scene.Presets, false);

        // A null or empty result switches the device off, which also clears the stored set.
        if (newPatternSetData == null || !newPatternSetData.Collection.Any())
        {
            SetOffState();
            return;
        }

        if (newPatternSetData.RequiresOffSetting)
        {
            Log.Warning("Lighting device will be turned off first before applying any preset to guarantee a clean state.");
            SetOffState();
        }

        IEnumerable<IVisionLightingPattern> patternsToApply = newPatternSetData.Collection;
        // The device returns through the out parameter the patterns that actually took effect.
        // Only those are stored below, so the next comparison starts from the reported state.
        LastPatternSetFullyApplied = Device.ApplyPatternSet(patternsToApply, arePercentageValues, out IEnumerable<IVisionLightingPattern> appliedPatternSet);

        if (!LastPatternSetFullyApplied)
        {
            // The count is requested minus applied. For example, sending 3 patterns with 1 applied
            // logs 2.
            Log.Error("{Count} lighting devices not properly set: Assigned address(es) is/are not active.", patternsToApply.Count() - (appliedPatternSet?.Count() ?? 0));
            // A partial success leaves the device on. It is switched off only when no pattern was
            // applied at all.
            if (appliedPatternSet == null || !appliedPatternSet.Any())
                SetOffState();
        }
        AppliedPatternSet = appliedPatternSet;
    }

    private static ApplicablePatternSetData GetApplicablePresets(IVisionLightingDevice device, IEnumerable<IVisionLightingPattern> oldPatternSet, IEnumerable<IVisionLightingPattern> newPatternSet)
    {
        if (newPatternSet == null || !newPatternSet.Any())
        {
            Log.Debug("No lighting patterns to apply. Device will be turned off.");
            return ApplicablePatternSetData.GenerateEmptyPatternSet();
        }

        // A pattern without an address targets the whole device. The last such pattern replaces
        // the whole set. For example, with [addr 1, general A, general B], only B is sent.
        IVisionLightingPattern generalAddressPattern = newPatternSet.LastOrDefault(s => !s.Address.HasValue);
        if (generalAddressPattern != null)
        {
            if (newPatternSet.Count() > 1)
                Log.Debug("Overriding pattern set with last added general address pattern.");
            return new(new List<IVisionLightingPattern> { generalAddressPattern }, false);
        }

        Dictionary<int, IVisionLightingPattern> patternSetAddressDic = GetSceneAdressedPatternDictionary(newPatternSet);

        // No comparison is possible when nothing addressed was applied before, or when the old set
        // held a general pattern. All new addressed patterns are then returned with
        // RequiresOffSetting true, so the device is cleared first.
        if (oldPatternSet == null || !oldPatternSet.Any())
            return new(patternSetAddressDic.Values, true);

        if (oldPatternSet.LastOrDefault(s => s.Address == null) != null)
            return new(patternSetAddressDic.Values, true);

        Dictionary<int, IVisionLightingPattern> appliedPatternSetAddressDic = GetSceneAdressedPatternDictionary(oldPatternSet);

        List<IVisionLightingPattern> simpifiedPatternList = ProcessSet(device, patternSetAddressDic, appliedPatternSetAddressDic);
        if (!simpifiedPatternList.Any())
        {
            Log.Error("Lighting pattern set simplification resulted in an empty pattern application set.");
            return ApplicablePatternSetData.GenerateEmptyPatternSet();
        }

        return new(simpifiedPatternList, false);
    }

    /// <summary>
    /// Groups patterns by address and keeps the last one per address, dropping unaddressed ones.
    /// For example, addresses [1, 1, 2] give two entries, with the second address-1 pattern kept.
    /// </summary>
    private static Dictionary<int, IVisionLightingPattern> GetSceneAdressedPatternDictionary(IEnumerable<IVisionLightingPattern> patternSet) => patternSet
        .Where(s => s.Address != null)
        .GroupBy(s => s.Address.Value)
        .ToDictionary(k => k.Key, v => v.Last());

    /// <summary>
    /// Builds the set as common addresses, then added addresses, then removed addresses. For
    /// example, old {1, 2} and new {2, 3} give [new 2, new 3, utility pattern for 1].
    /// </summary>
    private static List<IVisionLightingPattern> ProcessSet(
        IVisionLightingDevice device,
        Dictionary<int, IVisionLightingPattern> newPatternSetDic,
        Dictionary<int, IVisionLightingPattern> oldPatternSetDic
    )
    {
        IEnumerable<int> oldDicKeys = oldPatternSetDic.Keys;
        var newDicKeys = newPatternSetDic.Keys;
        IEnumerable<int> intersectKeys = newDicKeys.Intersect(oldDicKeys);
        IEnumerable<int> newKeys = newDicKeys.Except(intersectKeys);
        IEnumerable<int> removedKeys = oldDicKeys.Except(intersectKeys);
        List<IVisionLightingPattern> resultSet = new();
        foreach (int commonKey in intersectKeys)
            resultSet.Add(newPatternSetDic[commonKey]);
        foreach (int addedKey in newKeys)
            resultSet.Add(newPatternSetDic[addedKey]);
        // Removed addresses still get a pattern from LightingPatternUtilities.GetLightingPattern,
        // so they are part of the set sent to the device.
        foreach (int removedKey in removedKeys)
            resultSet.Add(LightingPatternUtilities.GetLightingPattern(device, removedKey));

        return resultSet;
    }

    /// <summary>
    /// Result of GetApplicablePresets: the patterns to send and whether ApplyScene must switch the
    /// device off before sending them.
    /// </summary>
    public record ApplicablePatternSetData
    {
        readonly IEnumerable<IVisionLightingPattern> collection;
        public IEnumerable<IVisionLightingPattern> Collection
        {
            get => collection;
            init => collection = value;
        }

        readonly bool requiresOffSetting;
        public bool RequiresOffSetting
        {
            get => requiresOffSetting;
            init => requiresOffSetting = value;
        }

        /// <summary>
        /// Parameterless and private so that GenerateEmptyPatternSet can build an instance with an
        /// object initializer.
        /// </summary>
        ApplicablePatternSetData() { }

        public ApplicablePatternSetData(IEnumerable<IVisionLightingPattern> collection, bool requiresOffSetting)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));
            Collection = collection;
            RequiresOffSetting = requiresOffSetting;
        }

        public static ApplicablePatternSetData GenerateEmptyPatternSet() => new()
        {
            Collection = Enumerable.Empty<IVisionLightingPattern>(),
            RequiresOffSetting = false
        };
    }
}

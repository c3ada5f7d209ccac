/*
 * Builds placeholder lighting patterns whose text comes from the device's own empty-pattern
 * string, wrapped in a private pattern type that copies itself on Clone.
 */
using System.Text.Json;

using IDEA.CommonModels.Interfaces;

namespace IDEA.Vision.Lighting.Utilities;

public static class LightingPatternUtilities
{
    /// <summary>
    /// Creates an empty lighting pattern for the given device and address.
    /// </summary>
    public static IVisionLightingPattern GetLightingPattern(IVisionLightingDevice device, int? address)
        => new SimpleLightingPattern(address, pattern: device.GenerateEmptyPatternString(address));

    private class SimpleLightingPattern : IVisionLightingPattern, ICloneable
    {
        public int? Address { get; set; }
        public string Pattern { get; set; }

        public SimpleLightingPattern(int? address, string pattern)
        {
            // A null address is rejected here, so GetLightingPattern with a null address throws
            // ArgumentNullException after the device has already generated its string.
            if (address == null) throw new ArgumentNullException(nameof(address));
            if (string.IsNullOrEmpty(pattern)) throw new ArgumentException($"'{nameof(pattern)}' cannot be null or empty.", nameof(pattern));
            (Address, Pattern) = (address, pattern);
        }

        public SimpleLightingPattern(SimpleLightingPattern basedOn)
        {
            if (basedOn is null) throw new ArgumentNullException(nameof(basedOn));
            (Address, Pattern) = (basedOn.Address, basedOn.Pattern);
        }

        /// <summary>
        /// Clone copies both properties into a new instance; the pattern string is immutable, so
        /// the copy changes independently of the original.
        /// </summary>
        public object Clone() => new SimpleLightingPattern(this);
    }
}

/*
 * Warns about privacy features that are in use but have no usage description. The constructor maps
 * Camera, Microphone and Bluetooth to their descriptions, and Check yields one message for each
 * such used feature whose description is null or empty.
 */
using System.Collections.Generic;
using System.Linq;
using PlayerBuildProgramLibrary;

public class MacStandaloneFeatureChecks : FeatureChecks
{
    readonly Dictionary<string, string> m_UsageDescriptions;

    public MacStandaloneFeatureChecks(MacPlayerBuildConfig config)
    {
        m_UsageDescriptions = new Dictionary<string, string>
        {
            ["Camera"] = config.CameraUsageDescription,
            ["Microphone"] = config.MicrophoneUsageDescription,
            ["Bluetooth"] = config.BluetoothUsageDescription
        };
    }

    public override IEnumerable<string> Check(string[] usedFeatures)
    {
        // The lookup is case-sensitive and knows only these three names, so "camera" or any other
        // feature never warns, and a name listed twice warns twice.
        return usedFeatures
            .Where(f => m_UsageDescriptions.TryGetValue(f, out var description) && string.IsNullOrEmpty(description))
            .Select(f => $"{f} is used but {f}UsageDescription is empty; fill it in so macOS can ask the user for access.");
    }
}

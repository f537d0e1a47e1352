/// <summary>
/// Plain field bag of macOS player settings; InputData.Get&lt;T&gt; fills such a type from the
/// input JSON section of the same name, and the three usage descriptions feed
/// MacStandaloneFeatureChecks.
/// </summary>
public class MacPlayerBuildConfig
{
    public bool ServerPlayer;
    public string VariationFolder;
    public bool ShouldAppendBuild;
    public string FullUnityVersion;
    public string UnityCopyright;
    public string BundleIdentifier;
    public string ApplicationCategoryType;
    public string BundleVersion;
    public string BuildNumber;
    public string TargetOSVersion;
    public string CameraUsageDescription;
    public string MicrophoneUsageDescription;
    public string BluetoothUsageDescription;
    public string[] SupportedURLSchemes;
    public string XcodeDefaultRunConfig;
}

/*
 * End-to-end checks of the macOS player build: each test runs the host once with a few input
 * fields changed, then inspects the recorded actions by output suffix, action name or signed path,
 * never by files on disk.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bee.Core;
using Xunit;

public class PlayerTests
{
    /// <summary>
    /// The Info.plist must name "My Game" as the executable and keep both URL schemes in a single
    /// URL type. Last() relies on actions being kept in the order they were added, so the bundle
    /// must be signed after everything else, with the copied executable among its inputs.
    /// </summary>
    [Fact]
    public void AppBundleHoldsThePlayerAndIsSignedInPlace()
    {
        Build.Run();
        var plist = Build.Writing("MyGame.app/Contents/Info.plist").Text;
        Assert.Contains("<key>CFBundleExecutable</key>\n\t<string>My Game</string>", plist);
        Assert.Contains("<key>UnityBuildNumber</key>\n\t<string>abc123</string>", plist);
        Assert.Contains("<string>Takes photos.</string>", plist);
        Assert.Contains("<string>Uses the microphone.</string>", plist);
        Assert.Single(Regex.Matches(plist, "CFBundleURLName"));
        Assert.Contains("<string>mygame</string>\n\t\t\t\t<string>mygame-beta</string>", plist);
        foreach (var file in new[] {"Resources/DefaultPreferences.plist", "Resources/MainMenu.nib/keyedobjects.nib", "Frameworks/libmono-native.dylib", "MonoBleedingEdge/etc/mono/config"})
            Assert.NotNull(Build.Writing("MyGame.app/Contents/" + file));
        Assert.True(Build.Signs("Builds/MyGame.app/Contents/Frameworks/UnityPlayer.dylib"));
        var bundleSigning = Build.Actions("CodeSign").Last();
        Assert.EndsWith("\"Builds/MyGame.app\"", bundleSigning.CommandLine);
        Assert.Contains("Builds/MyGame.app/Contents/MacOS/My Game", bundleSigning.Inputs);
        Assert.Null(Build.Writing("PlayerIcon.icns"));
    }

    /// <summary>
    /// Null SupportedURLSchemes must drop CFBundleURLTypes, and a FullUnityVersion with no
    /// parenthesised part must give an empty UnityBuildNumber; a staging folder holding only the
    /// icon must still put it in Contents/Resources.
    /// </summary>
    [Fact]
    public void InfoPlistWithoutUrlSchemesOrParenthesesAndWithAStagedIcon()
    {
        var staging = Build.NewFolder("PlayerIcon.icns");
        Build.Run(("MacPlayerBuildConfig.SupportedURLSchemes", null), ("MacPlayerBuildConfig.FullUnityVersion", "6000.0.1f1"), ("StagingArea", staging));
        var plist = Build.Writing("Contents/Info.plist").Text;
        Assert.DoesNotContain("CFBundleURLTypes", plist);
        Assert.Contains("<key>UnityBuildNumber</key>\n\t<string></string>", plist);
        Assert.NotNull(Build.Writing("Contents/Resources/PlayerIcon.icns"));
    }

    /// <summary>
    /// A server build has no .app layout: Data sits beside the binaries, and UnityPlayer.dylib and
    /// the product binary "My Game" are each signed directly.
    /// </summary>
    [Fact]
    public void ServerIsFlatAndSignsTheProductBinary()
    {
        Build.Run(("MacPlayerBuildConfig.ServerPlayer", true), ("DestinationPath", "Builds/Server"));
        Assert.NotNull(Build.Writing("Builds/Server/Data/Resources/unity default resources"));
        Assert.True(Build.Signs("Builds/Server/UnityPlayer.dylib"));
        Assert.True(Build.Signs("Builds/Server/My Game"));
        Assert.DoesNotContain(Backend.Current.Actions, a => a.Outputs.Any(o => Regex.IsMatch(o, "Contents|Info.plist|MainMenu|DefaultPreferences")));
    }

    [Fact]
    public void AppendingRewritesTheExistingInfoPlist()
    {
        var destination = Build.NewFolder("Game.app/Contents/Info.plist");
        Build.Run(("MacPlayerBuildConfig.ShouldAppendBuild", true), ("DestinationPath", $"{destination}/Game.app"));
        // NewFolder writes each file's relative name as its content, so this text shows that the
        // existing Info.plist content was reused.
        Assert.Equal("Game.app/Contents/Info.plist", Build.Writing("Info.plist").Text);
    }

    [Fact]
    public void InstallingIntoTheBuildsFolderCopiesNoVariationAndSignsNothing()
    {
        // Plugins are emptied so that no plugin signing breaks the check that nothing is signed.
        Build.Run(("InstallIntoBuildsFolder", true), ("PluginsData.Plugins", new JsonArray()));
        Assert.Null(Build.Writing("UnityPlayer.dylib"));
        Assert.Empty(Build.Actions("CodeSign"));
    }

    /// <summary>
    /// With "x64", the stub build logic yields a single x86_64 toolchain, so GameAssembly goes
    /// straight from Library/Artifacts/x86_64 into Frameworks, with no lipo step and no
    /// hardened-runtime options on its codesign line.
    /// </summary>
    [Fact]
    public void Il2CppWithOneArchitectureSignsGameAssemblyWithoutLipo()
    {
        Build.Run(("UseIl2Cpp", true), ("Architecture", "x64"));
        Assert.Empty(Build.Actions("Lipo"));
        Assert.Equal("Library/Artifacts/x86_64/GameAssembly.dylib", Build.Writing("Frameworks/GameAssembly.dylib").Inputs.Single());
        Assert.Contains(Build.Actions("CodeSign"), a => a.CommandLine == "codesign --force --sign - \"Builds/MyGame.app/Contents/Frameworks/GameAssembly.dylib\"");
        Assert.Null(Build.Writing("libmono-native.dylib"));
    }

    /// <summary>
    /// Lipo.Setup puts the merged library two folders above its first input, so
    /// Library/Artifacts/x86_64/GameAssembly.dylib gives Library/Artifacts/lipo/GameAssembly.dylib.
    /// The dSYM goes to PlayerBackupDir, which for Builds/MyGame.app is Builds/MyGame_Backup.
    /// </summary>
    [Fact]
    public void Il2CppWithTwoArchitecturesAndSymbolsMergesStripsAndKeepsTheDsym()
    {
        Build.Run(("UseIl2Cpp", true), ("Il2CppConfig.CreateSymbolFiles", true));
        Assert.Equal("Library/Artifacts/lipo/GameAssembly.dylib", Build.Writing("il2cppOutput/GameAssembly.dylib").Inputs.Single());
        Assert.Equal("Library/Artifacts/il2cppOutput/GameAssembly.dSYM", Build.Writing("Builds/MyGame_Backup/GameAssembly.dSYM").Inputs.Single());
        Assert.Equal("Library/Artifacts/il2cppOutput/GameAssembly.dylib.unsigned", Build.Writing("Frameworks/GameAssembly.dylib").Inputs.Single());
    }

    /// <summary>
    /// The runtime comes from the "x64" folder under PlayerPackage/CoreCLR, named as in the input
    /// and not as x86_64.
    /// </summary>
    [Fact]
    public void CoreClrCopiesTheArchitecturesRuntimeInsteadOfMono()
    {
        Build.Run(("UseCoreCLR", true), ("Architecture", "x64"));
        Assert.Equal("stubs/PlayerPackage/CoreCLR/x64/CoreCLR/libcoreclr.dylib", Build.Writing("Data/CoreCLR/libcoreclr.dylib").Inputs.Single());
        Assert.Null(Build.Writing("libmono-native.dylib"));
    }

    [Fact]
    public void PluginsAreSignedByKindAndOthersLeftOut()
    {
        // GetFileSystemEntries lists top-level entries only, so C.framework and D.bundle are
        // passed as folders. All four plugins must be signed at their PlugIns path, the folder
        // bundle copied file by file, and E.txt not copied at all.
        var folder = Build.NewFolder("A.dylib", "B.bundle", "C.framework/C", "D.bundle/D", "E.txt");
        Build.Run(("PluginsData.Plugins", new JsonArray(Directory.GetFileSystemEntries(folder).Select(p => (JsonNode)new JsonObject {["AssetPath"] = p}).ToArray())));
        foreach (var plugin in new[] {"A.dylib", "B.bundle", "C.framework", "D.bundle"})
            Assert.True(Build.Signs($"Builds/MyGame.app/Contents/PlugIns/{plugin}"));
        Assert.NotNull(Build.Writing("PlugIns/D.bundle/D"));
        Assert.Null(Build.Writing("E.txt"));
    }

    /// <summary>
    /// The default run must print exactly one warning line, the Microphone one, and an empty
    /// UsedFeatures list must print nothing; Run returning at all shows that warnings do not stop
    /// the build.
    /// </summary>
    [Fact]
    public void UsedFeaturesWithoutUsageDescriptionAreWarnedAndTheBuildGoesOn()
    {
        var warning = Build.Run().Trim();
        Assert.StartsWith("warning: Microphone is used but MicrophoneUsageDescription is empty", warning);
        Assert.DoesNotContain("\n", warning);
        Assert.Empty(Build.Run(("UsedFeatures", new JsonArray())));
    }
}

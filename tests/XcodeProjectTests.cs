/*
 * Runs the build with IDE project generation switched on and checks the Xcode output as text: the
 * project.pbxproj settings, the shared scheme, and which files get written. Each test takes a
 * fresh destination from Build.NewFolder and passes settings to Build.Run as name-value pairs. It
 * then reads the results through Build.Writing, giving path endings of varying length. The four
 * facts cover player, server, IL2CPP and append builds, and the theory covers architecture names.
 */
using System.Text.RegularExpressions;
using Xunit;

public class XcodeProjectTests
{
    [Fact]
    public void PlayerProjectCarriesTheInputAndIsLeftUnsigned()
    {
        var destination = Build.NewFolder() + "/MyGame";
        Build.Run(("GenerateIdeProject", true), ("DestinationPath", destination));
        var project = Build.Writing("MyGame/MyGame.xcodeproj/project.pbxproj").Text;
        // With no Architecture setting, ARCHS lists both slices. The plug-in path sits under the
        // product name "My Game", not under the folder name MyGame.
        foreach (var setting in new[] {"\"PRODUCT_NAME\" = \"My Game\"", "\"PRODUCT_BUNDLE_IDENTIFIER\" = \"com.mycompany.mygame\"", "\"ARCHS\" = \"x86_64 arm64\"",
                     "\"MACOSX_DEPLOYMENT_TARGET\" = \"11.0\"", "\"UNITY_VERSION\" = \"6000.0.1f1\"", "\"path\" = \"My Game/PlugIns/Native.dylib\""})
            Assert.Contains(setting, project);
        // The whole project text must hold exactly one PBXBuildFile match, so a second entry fails
        // this check.
        Assert.Single(Regex.Matches(project, "PBXBuildFile"));
        var scheme = Build.Writing("MyGame.xcodeproj/xcshareddata/xcschemes/My Game.xcscheme").Text;
        Assert.Contains("BuildableName=\"My Game.app\" BlueprintName=\"My Game\" ReferencedContainer=\"container:MyGame.xcodeproj\"", scheme);
        Assert.Contains("<LaunchAction buildConfiguration=\"Release\">", scheme);
        Assert.NotNull(Build.Writing("MyGame/My Game/PlayerApplication.mm"));
        Assert.NotNull(Build.Writing("My Game/Info.plist").Text);
        Assert.NotNull(Build.Writing("My Game/Resources/PlayerIcon.icns"));
        // No CodeSign action may be recorded, and that is what leaves the player unsigned.
        Assert.Empty(Build.Actions("CodeSign"));
        // A second run into the same destination must give identical project text, so generation
        // cannot vary between runs.
        Build.Run(("GenerateIdeProject", true), ("DestinationPath", destination));
        Assert.Equal(project, Build.Writing("project.pbxproj").Text);
    }

    [Fact]
    public void ServerProjectUsesTheServerTemplateAndOnlyMain()
    {
        var destination = Build.NewFolder() + "/Server.xcodeproj";
        Build.Run(("GenerateIdeProject", true), ("MacPlayerBuildConfig.ServerPlayer", true), ("DestinationPath", destination));
        // The destination itself ends in .xcodeproj. Product-type.tool marks a command-line target
        // rather than an app bundle.
        Assert.Contains("product-type.tool", Build.Writing("/Server.xcodeproj/project.pbxproj").Text);
        Assert.NotNull(Build.Writing("/Server.xcodeproj/xcshareddata/xcschemes/My Game.xcscheme"));
        Assert.NotNull(Build.Writing("My Game/Main.cpp"));
        // Server builds get Main.cpp in place of the player's PlayerApplication.mm.
        Assert.Null(Build.Writing("My Game/PlayerApplication.mm"));
    }

    [Fact]
    public void Il2CppProjectBuildsGameAssemblyFromTheGeneratedAndRuntimeSources()
    {
        var artifacts = Build.NewFolder("il2cppOutput/cpp/Bulk.cpp", "il2cppOutput/cpp/Bulk.h");
        Build.Run(("GenerateIdeProject", true), ("UseIl2Cpp", true), ("ArtifactsPath", artifacts),
            ("DestinationPath", Build.NewFolder() + "/MyGame"));
        var gameAssembly = Build.Writing("MyGame/GameAssembly.xcodeproj/project.pbxproj").Text;
        Assert.Contains("\"path\" = \"Il2CppOutputProject/Source/il2cppOutput/Bulk.h\"", gameAssembly);
        Assert.Contains("\"path\" = \"Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-api.cpp\"", gameAssembly);
        Assert.Equal(3, Regex.Matches(gameAssembly, "PBXBuildFile").Count);
        Assert.Contains("build/deploy/il2cpp", gameAssembly);
        // The main project refers to GameAssembly through remoteInfo, which links the two
        // projects.
        Assert.Contains("\"remoteInfo\" = \"GameAssembly\"", Build.Writing("MyGame/MyGame.xcodeproj/project.pbxproj").Text);
        // Generated sources land under Source, and runtime sources land under IL2CPP, inside
        // Il2CppOutputProject.
        foreach (var copy in new[] {"Source/il2cppOutput/Bulk.cpp", "IL2CPP/libil2cpp/il2cpp-api.h", "IL2CPP/il2cpp_root"})
            Assert.NotNull(Build.Writing("MyGame/Il2CppOutputProject/" + copy));
        foreach (var copy in new[] {"Managed", "Resources/Data/il2cpp_data"})
            Assert.NotNull(Build.Writing("My Game/" + copy));
    }

    [Theory]
    [InlineData("x64", "x86_64")]
    [InlineData("ARM64", "arm64")]
    public void ArchitecturesGetXcodeNames(string architecture, string archs)
    {
        Build.Run(("GenerateIdeProject", true), ("Architecture", architecture), ("DestinationPath", Build.NewFolder() + "/MyGame"));
        Assert.Contains($"\"ARCHS\" = \"{archs}\"", Build.Writing("project.pbxproj").Text);
    }

    [Fact]
    public void AppendingRewritesTheExistingProjectAndScheme()
    {
        var destination = Build.NewFolder("MyGame/MyGame.xcodeproj/project.pbxproj", "MyGame/MyGame.xcodeproj/xcshareddata/xcschemes/My Game.xcscheme");
        Build.Run(("GenerateIdeProject", true), ("MacPlayerBuildConfig.ShouldAppendBuild", true), ("DestinationPath", destination + "/MyGame"));
        // The expected text is the path passed to NewFolder above, so each check ties the written
        // file back to the one seeded there.
        Assert.Equal("MyGame/MyGame.xcodeproj/project.pbxproj", Build.Writing("project.pbxproj").Text);
        Assert.Equal("MyGame/MyGame.xcodeproj/xcshareddata/xcschemes/My Game.xcscheme", Build.Writing(".xcscheme").Text);
    }
}

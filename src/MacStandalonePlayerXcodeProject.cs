/*
 * Turns Xcode template files into in-memory project and scheme objects for the macOS player: each
 * method parses its template, fills in target build settings, file references and build phases,
 * and returns the object without saving it. With IL2CPP, the GameAssembly project must be built
 * first and passed to PBXProjectFrom, because the player's dependency reads its target id. Plugin
 * references are kept relative to the folder three levels above each plugin, so "Out/My
 * Game/PlugIns/A.bundle" is stored as "My Game/PlugIns/A.bundle".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NiceIO;
using UnityEditor.iOS.Xcode;

public static class MacStandalonePlayerXcodeProject
{
    /// <summary>
    /// Each builder parses the template afresh, so calls never share or change one another's
    /// project objects.
    /// </summary>
    static PBXProject Read(NPath template)
    {
        var project = new PBXProject();
        project.ReadFromString(template.ReadAllText());
        return project;
    }

    public static PBXProject PBXProjectFrom(NPath template, string productName, string bundleIdentifier, string architecture, bool isServer,
        NPath[] plugins, string unityVersion, string targetOSVersion, bool useIl2Cpp, PBXProject gameAssemblyProject)
    {
        var project = Read(template);
        // The template must hold a target with exactly this name: MacServer for a server build,
        // MacPlayer for every other build.
        var target = project.TargetGuidByName(isServer ? "MacServer" : "MacPlayer");
        project.SetBuildProperty(target, "PRODUCT_NAME", productName);
        project.SetBuildProperty(target, "PRODUCT_BUNDLE_IDENTIFIER", bundleIdentifier);
        // "x64" gives "x86_64" and "ARM64" gives "arm64"; any other value, "x64ARM64" or null
        // included, gives both architectures.
        project.SetBuildProperty(target, "ARCHS", architecture switch
        {
            "x64" => "x86_64",
            "ARM64" => "arm64",
            _ => "x86_64 arm64"
        });
        project.SetBuildProperty(target, "MACOSX_DEPLOYMENT_TARGET", targetOSVersion);
        project.SetBuildProperty(target, "UNITY_VERSION", unityVersion);

        // Plugins lie in <ProductName>/PlugIns beside the project file.
        foreach (var plugin in plugins)
            project.AddFileToBuildPhase(target, "PBXCopyFilesBuildPhase", project.AddFile(plugin.RelativeTo(plugin.Parent.Parent.Parent).ToString()));

        // gameAssemblyProject is read only here, so it may be null when useIl2Cpp is false.
        if (useIl2Cpp)
            project.AddExternalTargetDependency(target, "GameAssembly.xcodeproj", gameAssemblyProject.TargetGuidByName("GameAssembly"), "GameAssembly");

        return project;
    }

    public static PBXProject GameAssemblyPBXProjectFrom(NPath template, string targetOSVersion, IEnumerable<NPath> files, string buildScript)
    {
        var project = Read(template);
        var target = project.TargetGuidByName("GameAssembly");
        project.SetBuildProperty(target, "MACOSX_DEPLOYMENT_TARGET", targetOSVersion);
        foreach (var file in files)
        {
            var fileGuid = project.AddFile(file.ToString());
            // Extension has no dot and is compared case-sensitively, so headers and a file like
            // "X.CPP" are referenced but not compiled.
            if (new[] {"c", "cpp", "m", "mm"}.Contains(file.Extension))
                project.AddFileToBuildPhase(target, "PBXSourcesBuildPhase", fileGuid);
        }

        project.SetShellScript(target, buildScript);
        return project;
    }

    public static XcScheme XcSchemeFrom(NPath template, string productName, string runConfiguration, string projectFileName)
    {
        var scheme = new XcScheme();
        // "MacPlayer.xcodeproj" becomes the project file name and a bare "MacPlayer" becomes the
        // product name; the pattern also matches "MacPlayer" at the start of longer words.
        scheme.ReadFromString(Regex.Replace(template.ReadAllText(), @"MacPlayer(\.xcodeproj)?", m => m.Groups[1].Success ? projectFileName : productName));
        scheme.SetBuildConfigForLaunchAction(runConfiguration);
        return scheme;
    }
}

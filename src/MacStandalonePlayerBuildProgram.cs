/*
 * Plans the build graph for a macOS standalone player, laid out as an app bundle, a flat server
 * layout or an Xcode project. SetupPlayerBuild chains the base setup with the app-specific steps:
 * default preferences, main menu, icon, Info.plist, variation binaries and the Xcode project. Code
 * signing is planned last, because SetupSignedBundle reads every output the backend has registered
 * so far. The path properties work out the layout from IsServer and GenerateIdeProject. In IDE
 * mode, plugin copies are recorded in m_IdePlugins and handed to the Xcode project generator.
 * IL2CPP output is merged across architectures with lipo, has its symbols stripped, and is signed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.MacOSX;
using UnityEditor.iOS.Xcode;
using UnityEditor.OSXStandalone.CodeSigning;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;

public class MacStandalonePlayerBuildProgram : PlayerBuildProgramBase
{
    /// <summary>
    /// Loaded once in the constructor. Several methods still call
    /// InputData.Get&lt;MacPlayerBuildConfig&gt;() again instead of reading this property.
    /// </summary>
    MacPlayerBuildConfig MacPlayerBuildConfig { get; }
    bool IsServer => MacPlayerBuildConfig.ServerPlayer;
    /// <summary>
    /// Holds the outputs of plugin copies made in IDE mode. SetupXcodeProject passes them to the
    /// project generator, so only copies registered before it runs appear in the project.
    /// </summary>
    FreezableList<NPath> m_IdePlugins = new FreezableList<NPath>();
    public MacStandalonePlayerBuildProgram(string[] args) : base(args)
    {
        MacPlayerBuildConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();

        // Make BeeBackend treat .plist changes as if they were made to object files. This way the timestamp doesn't change after replacing some values,
        // but their hash does.
        m_Context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp(".plist");
    }

    /// <summary>
    /// Example for DestinationPath "Out/Game.app": an app gives "Out/Game.app/Contents", and a
    /// server gives "Out/Game.app/" because the Contents segment is empty. In IDE mode the result
    /// is the product-named folder next to the .xcodeproj.
    /// </summary>
    NPath ContentsPath => PlayerBuildConfig.GenerateIdeProject ? IDEUnityProjectPath : $"{DestinationPath}/{(IsServer ? "" : "Contents")}";
    /// <summary>
    /// An app gives Contents/Resources, and a server gives &lt;DestinationPath&gt;/Data/Resources.
    /// </summary>
    NPath PlayerResourcesDir => $"{ContentsPath}{(IsServer ? "/Data" : "")}/Resources";
    NPath PlayerSourceDir => PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer";
    /// <summary>
    /// "Out/Game" becomes "Out/Game/Game.xcodeproj", while "Out/Game.xcodeproj" is used as it is.
    /// </summary>
    NPath XcodeProjectPath => DestinationPath.Extension == "xcodeproj" ? DestinationPath : $"{DestinationPath}/{DestinationPath.FileName}.xcodeproj";
    NPath IDEProjectRootDirectory
    {
        get
        {
            // This guard also applies to ContentsPath, which reads IDEUnityProjectPath only when
            // GenerateIdeProject is set.
            if (!PlayerBuildConfig.GenerateIdeProject)
                throw new InvalidOperationException("Not generating an IDE project");

            return XcodeProjectPath.Parent;
        }
    }
    NPath GameAssemblyXcodeProjectPath
    {
        get
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                throw new InvalidOperationException("Not generating an IDE project");

            return $"{IDEProjectRootDirectory}/GameAssembly.xcodeproj";
        }
    }
    NPath IDEUnityProjectPath => $"{IDEProjectRootDirectory}/{PlayerBuildConfig.ProductName}";
    /// <summary>
    /// An app puts data under Contents/Resources/Data, and a server puts it directly under the
    /// destination.
    /// </summary>
    protected override NPath PlayerDataDir => $"{ContentsPath}{(IsServer ? "" : "/Resources")}/Data";
    /// <summary>
    /// Native libraries go to Contents/Frameworks for an app and to the destination root for a
    /// server.
    /// </summary>
    protected override NPath PlayerLibDir => $"{ContentsPath}{(IsServer ? "" : "/Frameworks")}";
    protected override NPath PlayerPluginsDir => $"{ContentsPath}/PlugIns";
    protected override NPath GeneratedCodeLibraryExtension => ".dylib";
    protected override PlatformBuildLogic MakePlatformBuildLogic(Unity.IL2CPP.Api.EnvironmentData data) => new MacOSXBuildLogic(data);
    protected override string Il2CppPlatformName => "MacOSX";
    protected override NPath BurstPluginSourcePath => "Temp/StagingArea/" + DestinationPath.FileName + "/Contents/Plugins";
    public override IEnumerable<NPath> SetupPlayerBuild()
    {
        // ToArray forces the lazy Setup* iterators to run and register their actions before
        // SetupSignedBundle is called. Without it, AllOutputFiles would be read before those
        // outputs exist, and the signed bundle would miss them.
        var deployables = base.SetupPlayerBuild()
            .Concat(SetupAppInfo())
            .Concat(SetupDefaultPreferences())
            .Concat(SetupMainMenu())
            .Concat(SetupIcon())
            .Concat(SetupInfoPlist())
            .Concat(SetupVariation())
            .Concat(SetupXcodeProject())
            .ToArray();

        return deployables.Concat(SetupSignedBundle());
    }

    IEnumerable<NPath> SetupSignedBundle()
    {
        // No signing step is planned when producing an IDE project or when installing into the
        // builds folder.
        if (PlayerBuildConfig.GenerateIdeProject || PlayerBuildConfig.InstallIntoBuildsFolder)
            return Array.Empty<NPath>();

        var variationFolder = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;

        // Filters all outputs registered so far down to those under DestinationPath. The list is
        // materialised by ToArray below, so it captures what the earlier steps registered.
        var outputsUsedInBuild = m_Context.Backend.AllOutputFiles.Where(p => p.IsChildOf(DestinationPath));
        if (IsServer)
        {
            // A server has no bundle, so the variation's UnityPlayer is copied and signed as a
            // single file named after the product.
            return new[]
            {
                MacOSCodeSignDylibCopy.Setup(variationFolder + "/UnityPlayer", $"{DestinationPath}/{PlayerBuildConfig.ProductName}")
            };
        }

        // Signs the whole bundle in place, using the variation's MacOS/UnityPlayer as the main
        // executable. The collected outputs are its inputs, and the artifacts HashCache folder
        // holds its hash cache.
        return MacOSCodeSignBundleInPlace.Setup(
            DestinationPath,
            variationFolder + "/MacOS/UnityPlayer",
            outputsUsedInBuild.ToArray(),
            PlayerBuildConfig.ProductName,
            $"{m_Artifacts}/HashCache");
    }

    /// <summary>
    /// In IDE mode the plain base copy is used and recorded for the Xcode project. Otherwise each
    /// plugin is signed while it is copied, and plugins of any other kind are not deployed at all.
    /// </summary>
    protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
    {
        if (PlayerBuildConfig.GenerateIdeProject)
        {
            var copyPlugin = base.SetupCopyPlugin(pluginPath, pluginDest, plugin).ToArray();
            m_IdePlugins.Add(copyPlugin);
            return copyPlugin;
        }
        else if ((pluginPath.HasExtension("dylib")) ||
                 (pluginPath.HasExtension("bundle") && !pluginPath.DirectoryExists()))
        {
            return new[] {MacOSCodeSignDylibCopy.Setup(pluginPath, pluginDest)};
        }
        else if (pluginPath.HasExtension("framework") || pluginPath.HasExtension("bundle"))
        {
            return MacOSCodeSignBundleCopy.Setup(pluginPath, pluginDest);
        }

        return Array.Empty<NPath>();
    }

    IEnumerable<NPath> SetupDefaultPreferences()
    {
        if (IsServer)
            yield break;

        // Copies the staged DefaultPreferences.plist into the Resources folder; a server gets
        // none.
        yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, PlayerBuildConfig.StagingArea + "/DefaultPreferences.plist");
    }

    IEnumerable<NPath> SetupIcon()
    {
        if (IsServer)
            yield break;

        NPath iconFile = PlayerBuildConfig.StagingArea + "/PlayerIcon.icns";
        // The staged icon is preferred. The template's default icon is used only for IDE projects,
        // so a normal build without a staged icon ships no icon.
        if (iconFile.FileExists())
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, iconFile);
        else if (PlayerBuildConfig.GenerateIdeProject)
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, $"{PlayerSourceDir}/MacPlayerEntryPoint/Resources/PlayerIcon.icns");
    }
    protected override FeatureChecks FeatureChecks
    {
        get
        {
            return new MacStandaloneFeatureChecks(m_Context.InputData.Get<MacPlayerBuildConfig>());
        }
    }

    internal static void AddStringValueIfNotEmpty(PlistElementDict dict, string name, string value)
    {
        // Both null and empty values leave the key out of the plist entirely rather than writing
        // an empty string.
        if (!String.IsNullOrEmpty(value))
            dict.SetString(name, value);
    }

    IEnumerable<NPath> SetupInfoPlist()
    {
        if (IsServer)
            yield break;

        NPath plistOutput = $"{ContentsPath}/Info.plist";

        var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();

        // When appending to an existing build, the current Info.plist is rewritten unchanged,
        // which keeps any manual edits while still registering the file as a build output.
        if (macConfig.ShouldAppendBuild && plistOutput.FileExists())
        {
            Backend.Current.AddWriteTextAction(
                plistOutput,
                plistOutput.ReadAllText(),
                "Update Info.Plist"
            );
        }
        else
        {
            NPath plistTemplate = PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Info.plist";

            var text = plistTemplate.ReadAllText();
            var doc = new PlistDocument();
            doc.ReadFromString(text);
            var root = doc.root;
            root.SetString("CFBundleGetInfoString", string.Format("Unity Player version {0}. {1}", macConfig.FullUnityVersion, macConfig.UnityCopyright));
            root.SetString("CFBundleExecutable", PlayerBuildConfig.ProductName);
            root.SetString("CFBundleIdentifier", macConfig.BundleIdentifier);
            root.SetString("LSApplicationCategoryType", macConfig.ApplicationCategoryType);
            root.SetString("CFBundleShortVersionString", macConfig.BundleVersion);
            root.SetString("CFBundleVersion", macConfig.BuildNumber);
            root.SetString("CFBundleName", PlayerBuildConfig.ProductName);
            // Takes the text inside the parentheses, so "1.2.3 (abcdef)" yields "abcdef". If there
            // are no parentheses, the failed group's Value is an empty string and the key is set
            // to "".
            root.SetString("UnityBuildNumber", Regex.Match(macConfig.FullUnityVersion, @"\((.+)\)").Groups[1].Value);
            root.SetString("LSMinimumSystemVersion", macConfig.TargetOSVersion);
            AddStringValueIfNotEmpty(root, "NSCameraUsageDescription", macConfig.CameraUsageDescription);
            AddStringValueIfNotEmpty(root, "NSMicrophoneUsageDescription", macConfig.MicrophoneUsageDescription);
            AddStringValueIfNotEmpty(root, "NSBluetoothAlwaysUsageDescription", macConfig.BluetoothUsageDescription);

            var supportedURLSchemes = macConfig.SupportedURLSchemes;
            if (supportedURLSchemes is null || supportedURLSchemes.Length == 0)
            {
                // Always remove "CFBundleURLTypes" if it doesn't contain any URL scheme to remap which might
                // be due to an earlier in-editor overwritten value (see mac-player StagingArea "AppInfo.json").
                root.values.Remove("CFBundleURLTypes");
            }
            else
            {
                // All schemes go into one dictionary with an empty CFBundleURLName. For example,
                // ["myapp", "other"] produces a single entry that lists both.
                var types = root.CreateArray("CFBundleURLTypes");
                var firstType = types.AddDict();
                firstType.SetString("CFBundleURLName", "");
                var schemes = firstType.CreateArray("CFBundleURLSchemes");
                foreach (var scheme in supportedURLSchemes)
                {
                    schemes.AddString(scheme);
                }
            }

            // Written through a backend action. The constructor makes .plist outputs compare by
            // hash, so identical text does not count as a change.
            Backend.Current.AddWriteTextAction(plistOutput, doc.WriteToString());
        }

        // Reached in both branches, so the plist path is always returned as a deployable for
        // non-server builds.
        yield return plistOutput;
    }

    /// <summary>
    /// Returns a filled List rather than an iterator, so its copy actions are registered as soon as
    /// this method is called.
    /// </summary>
    List<NPath> SetupVariation()
    {
        if (PlayerBuildConfig.InstallIntoBuildsFolder)
            return new List<NPath>();

        var variationFolder = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;

        // CopyTool.Setup takes the destination first and then the source, whereas
        // MacOSCodeSignDylibCopy.Setup below takes the source first.
        var files = new List<NPath>
        {
            CopyTool.Instance().Setup(
                $"{PlayerResourcesDir}/unity default resources",
                variationFolder + (IsServer ? "/Data" : "") + "/Resources/unity default resources"
            )
        };

        // IDE projects get an unsigned plain copy of UnityPlayer.dylib. Other builds copy and sign
        // it in one step.
        if (PlayerBuildConfig.GenerateIdeProject)
        {
            files.Add(CopyTool.Instance().Setup(
                $"{PlayerLibDir}/UnityPlayer.dylib",
                variationFolder + (IsServer ? "" : "/Frameworks") + "/UnityPlayer.dylib"
            ));
        }
        else
        {
            files.Add(MacOSCodeSignDylibCopy.Setup(
                variationFolder + (IsServer ? "" : "/Frameworks") + "/UnityPlayer.dylib",
                $"{PlayerLibDir}/UnityPlayer.dylib"
            ));
        }

        // CoreCLR players get the runtime from the shared folder for the lower-cased architecture,
        // so "ARM64" reads "arm64/CoreCLR". IL2CPP players get no runtime files here, and Mono
        // players get the three dylibs plus the MonoBleedingEdge etc folder.
        if (PlayerBuildConfig.UseCoreCLR)
        {
            files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(
                PlayerDataDir.Combine("CoreCLR"),
                CoreCLRSharedFolder.Combine(PlayerBuildConfig.Architecture.ToLower() + "/CoreCLR")
            ));
        }
        else if (!PlayerBuildConfig.UseIl2Cpp)
        {
            // Copy mono libraries only for mono players.
            files.AddRange(new[]
            {
                CopyTool.Instance().Setup(
                    $"{PlayerLibDir}/libMonoPosixHelper.dylib",
                    variationFolder + (IsServer ? "" : "/Frameworks") + "/libMonoPosixHelper.dylib"
                ),
                CopyTool.Instance().Setup(
                    $"{PlayerLibDir}/libmonobdwgc-2.0.dylib",
                    variationFolder + (IsServer ? "" : "/Frameworks") + "/libmonobdwgc-2.0.dylib"
                ),
                CopyTool.Instance().Setup(
                    $"{PlayerLibDir}/libmono-native.dylib",
                    variationFolder + (IsServer ? "" : "/Frameworks") + "/libmono-native.dylib"
                )
            });

            files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(
                $"{ContentsPath}/MonoBleedingEdge/etc",
                PlayerBuildConfig.PlayerPackage + "/MonoBleedingEdge/etc"
            ));
        }

        return files;
    }

    IEnumerable<NPath> SetupMainMenu()
    {
        if (IsServer)
            return Array.Empty<NPath>();

        // Copies the files of the template's MainMenu.nib into the Resources folder; a server has
        // no menu.
        return FilesHelper.SetupCopyOfExistingFilesInDirectory(
            $"{PlayerResourcesDir}/MainMenu.nib",
            PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Resources/MainMenu.nib");
    }

    /// <summary>
    /// When symbol files are requested, dsymutil writes a .dSYM next to the input, and strip writes
    /// a stripped copy to "&lt;input&gt;.unsigned". The dSYM is also copied to the backup folder,
    /// and the stripped copy is what gets signed. Example: "Out/GameAssembly.dylib" yields
    /// "Out/GameAssembly.dSYM" and "Out/GameAssembly.dylib.unsigned". Without symbol files, the
    /// unstripped input is signed directly.
    /// </summary>
    IEnumerable<NPath> SetupIl2CppSymbolStrippingAndSigning(NPath unstrippedInput, NPath destinationExecutable)
    {
        var unsigned = unstrippedInput;
        var il2cppOutputFiles = new List<NPath>();
        if (Il2CppConfig.CreateSymbolFiles)
        {
            var dsymFileName = unstrippedInput.FileNameWithoutExtension + ".dSYM";
            var dsymFilePath = (NPath)$"{unstrippedInput.Parent}/{dsymFileName}";

            unsigned = $"{unstrippedInput}.unsigned";

            // Reads the unstripped binary, so it must run before anything that depends on the
            // dSYM.
            Backend.Current.AddAction(
                "IL2CPP Symbol File",
                Array.Empty<NPath>(),
                new[] {unstrippedInput},
                "dsymutil",
                new[]
                {
                    "-o",
                    dsymFilePath.InQuotes(SlashMode.Native),
                    unstrippedInput.InQuotes(SlashMode.Native)
                },
                false,
                null,
                null,
                true,
                false,
                false,
                null,
                null,
                new[] {dsymFilePath}
            );

            il2cppOutputFiles.Add(dsymFilePath);

            // Declares the .unsigned file as its output, which makes the signing copy below depend
            // on stripping. strip -x removes local symbols only.
            Backend.Current.AddAction(
                "IL2CPP Symbol Stripping",
                new[] {unsigned},
                new[] {unstrippedInput},
                "strip",
                new[]
                {
                    "-x",
                    "-o",
                    unsigned.InQuotes(SlashMode.Native),
                    unstrippedInput.InQuotes(SlashMode.Native)
                },
                false,
                null,
                null,
                true,
                false,
                false
            );

            // Backs up the dSYM contents to PlayerBackupDir.
            il2cppOutputFiles.AddRange(
                FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/{dsymFileName}", dsymFilePath));
        }

        // Copy the IL2CPP executable to the Player ../Contents/Frameworks folder and code sign it.
        il2cppOutputFiles.Add(MacOSCodeSignDylibCopy.Setup(unsigned, destinationExecutable, SignFlags.NoHardenedRuntime));
        return il2cppOutputFiles;
    }

    static NPath SetupIl2CppMergeArchitectures(List<BuiltNativeProgram> builtNativePrograms, NPath deployDirectory,
        ToolChain toolChain)
    {
        // The as cast gives null when the toolchain's SDK is not an XcodeSdk.
        var xcodeSdk = toolChain.Sdk as XcodeSdk;
        // lipo combines the per-architecture binaries into one universal binary, which is copied
        // under the same file name.
        var output = Lipo.Setup(xcodeSdk, builtNativePrograms.Select(p => p.Path).ToArray());
        return CopyTool.Instance().Setup($"{deployDirectory}/{output.FileName}", output);
    }

    protected override IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(
        IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
    {
        // The first toolchain is used only to supply the SDK for lipo.
        var toolChain = builtNativePrograms.First().Key;

        // A single program is used directly. Several programs are merged into Il2CppOutput, not
        // into deployDirectory, since the signed copy below is the one that gets deployed.
        var gameAssemblyPath = builtNativePrograms.Count > 1
            ? SetupIl2CppMergeArchitectures(builtNativePrograms.Values.ToList(), Il2CppOutput, toolChain)
            : builtNativePrograms.Values.First().Path;

        // The signed GameAssembly is deployed as deployDirectory/GameAssemblyName.
        var playerRelativeExecutable = $"{deployDirectory}/{GameAssemblyName}";

        return SetupIl2CppSymbolStrippingAndSigning(gameAssemblyPath, playerRelativeExecutable);
    }

    IEnumerable<NPath> SetupXcodeProject()
    {
        // Return early if we're not making an IDE project
        if (!PlayerBuildConfig.GenerateIdeProject)
            return Array.Empty<NPath>();

        var allPaths = new List<NPath>();
        // project.pbxproj and the scheme are generated further down, so they are left out of the
        // plain copy to avoid two actions writing the same path.
        allPaths.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(XcodeProjectPath, $"{PlayerSourceDir}/MacPlayer.xcodeproj", path => path.FileName != "project.pbxproj" && path.FileName != "scheme.xcscheme"));

        if (PlayerBuildConfig.UseIl2Cpp)
        {
            allPaths.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(GameAssemblyXcodeProjectPath, $"{PlayerSourceDir}/GameAssembly.xcodeproj", path => path.FileName != "project.pbxproj"));
        }

        // A server copies only Main.cpp. An app copies everything except Info.plist and the icon,
        // which SetupInfoPlist and SetupIcon write into this same folder in IDE mode.
        allPaths.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(IDEUnityProjectPath, $"{PlayerSourceDir}/MacPlayerEntryPoint",
            path => IsServer ? path.FileName == "Main.cpp" : path.FileName != "Info.plist" && path.FileName != "PlayerIcon.icns"));

        var xcodeProjectFiles = new List<NPath>();
        PBXProject gameAssemblyProject = null;

        if (PlayerBuildConfig.UseIl2Cpp)
        {
            string[] il2CppArguments = default;
            // il2CppArguments is filled in by this call and then reused to build the GameAssembly
            // build script.
            var il2CppCommandLine = SetupIl2CppIdeCommandLine(ref il2CppArguments);
            var il2CppSources = il2CppCommandLine.GeneratedCode.Sources.ForAny();
            var il2CppBuildScript = GetIl2CppBuildScript(PlayerBuildConfig.Architecture, il2CppArguments, false);
            // Maps generated sources into the project tree, so "<Il2CppOutput>/cpp/Foo.cpp"
            // becomes "Il2CppOutputProject/Source/il2cppOutput/Foo.cpp". The same relative path is
            // used for the project reference and, under the IDE root, as the copy destination.
            NPath MapPathToProject(NPath p) => $"Il2CppOutputProject/Source/il2cppOutput/{p.RelativeTo($"{Il2CppOutput}/cpp")}";

            var il2CppSourceExtensions = new[] {"c", "cpp", "h", "m", "mm"};

            xcodeProjectFiles.AddRange(il2CppSources.Select(p => MapPathToProject(p)));
            allPaths.AddRange(il2CppSources.Select(p => CopyTool.Instance().Setup($"{IDEProjectRootDirectory}/{MapPathToProject(p)}", p)));

            // The editor's external and libil2cpp sources are scanned recursively by extension and
            // only added as project references here. Copying them is left to
            // SetupCopyIl2CppContentsForIDEProject below.
            foreach (var dir in new[] {"external", "libil2cpp"})
                xcodeProjectFiles.AddRange(($"{EditorConfig.Il2CppDir}/{dir}")
                    .ToNPath()
                    .Files(il2CppSourceExtensions, true)
                    .Select(p => "Il2CppOutputProject/IL2CPP/" + p.RelativeTo(EditorConfig.Il2CppDir))
                    .ToNPaths());

            allPaths.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{IDEUnityProjectPath}/Managed", LinkerOutput));

            var il2CppOutputProject = $"{IDEProjectRootDirectory}/Il2CppOutputProject";
            allPaths.AddRange(SetupCopyIl2CppContentsForIDEProject(il2CppOutputProject, "build", "external", "libil2cpp"));

            NPath il2CppRoot = $"{il2CppOutputProject}/IL2CPP/il2cpp_root";
            // Copies the editor's il2cpp_root file into the IL2CPP folder of the output project.
            allPaths.Add(CopyTool.Instance().Setup(il2CppRoot, $"{EditorConfig.Il2CppDir}/{il2CppRoot.FileName}"));

            allPaths.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory(
                $"{PlayerDataDir}/il2cpp_data",
                $"{Il2CppOutput}/data"
            ));

            // Generate the GameAssembly project file holding the il2cppOutput files.
            gameAssemblyProject = MacStandalonePlayerXcodeProject.GameAssemblyPBXProjectFrom(
                $"{PlayerSourceDir}/GameAssembly.xcodeproj/project.pbxproj",
                MacPlayerBuildConfig.TargetOSVersion,
                xcodeProjectFiles,
                il2CppBuildScript);

            NPath gameAssemblyProjectPath = $"{GameAssemblyXcodeProjectPath}/project.pbxproj";

            Backend.Current.AddWriteTextAction(gameAssemblyProjectPath, gameAssemblyProject.WriteToString(), "Update GameAssembly Xcode Project");

            allPaths.Add(gameAssemblyProjectPath);
        }

        var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
        NPath projectPath = $"{XcodeProjectPath}/project.pbxproj";
        // The scheme file is named after the sanitised product name, the same name passed to both
        // generators.
        NPath schemePath = $"{XcodeProjectPath}/xcshareddata/xcschemes/{FilesHelper.MakeValidFileName(PlayerBuildConfig.ProductName)}.xcscheme";

        // Append handling works as it does for Info.plist: an existing project is rewritten
        // unchanged to keep manual edits.
        if (macConfig.ShouldAppendBuild && projectPath.FileExists())
        {
            Backend.Current.AddWriteTextAction(projectPath, projectPath.ReadAllText(), "Update Xcode Project");
        }
        else
        {
            // A server uses the MacServer template, while the scheme template below always comes
            // from MacPlayer.xcodeproj.
            var xcodeProjectTemplate = $"{PlayerSourceDir}/Mac{(IsServer ? "Server" : "Player")}.xcodeproj/project.pbxproj";

            var xcodeProject = MacStandalonePlayerXcodeProject.PBXProjectFrom(
                xcodeProjectTemplate,
                FilesHelper.MakeValidFileName(PlayerBuildConfig.ProductName),
                PlayerBuildConfig.ApplicationIdentifier,
                PlayerBuildConfig.Architecture,
                IsServer,
                m_IdePlugins.ToArray(),
                EditorConfig.UnityVersion,
                MacPlayerBuildConfig.TargetOSVersion,
                PlayerBuildConfig.UseIl2Cpp,
                gameAssemblyProject
            );

            Backend.Current.AddWriteTextAction(projectPath, xcodeProject.WriteToString(), "Update Xcode Project");
        }

        // The project path is returned whether it was regenerated or preserved.
        allPaths.Add(projectPath);

        // An existing scheme is preserved the same way when appending.
        if (macConfig.ShouldAppendBuild && schemePath.FileExists())
        {
            Backend.Current.AddWriteTextAction(schemePath, schemePath.ReadAllText(), "Update Xcode Scheme");
        }
        else
        {
            var xcSchemeTemplate = $"{PlayerSourceDir}/MacPlayer.xcodeproj/xcshareddata/xcschemes/scheme.xcscheme";

            var scheme = MacStandalonePlayerXcodeProject.XcSchemeFrom(
                xcSchemeTemplate,
                FilesHelper.MakeValidFileName(PlayerBuildConfig.ProductName),
                macConfig.XcodeDefaultRunConfig,
                XcodeProjectPath.FileName);

            Backend.Current.AddWriteTextAction(schemePath, scheme.WriteToString(), "Update Xcode Scheme");
        }

        // The scheme path is returned whether it was regenerated or preserved.
        allPaths.Add(schemePath);

        return allPaths;
    }
}

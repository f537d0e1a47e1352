// Stand-in for the host's player build program library: reads the input data and lays out the part
// of a player build that every platform shares (data, managed code or IL2CPP, plugins).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string PlayerPackage;
        public string ArtifactsPath;
        public string ProductName;
        public string CompanyName;
        public string ApplicationIdentifier;
        public string Architecture;
        public bool GenerateIdeProject;
        public bool InstallIntoBuildsFolder;
        public bool UseIl2Cpp;
        public bool UseCoreCLR;
        public string[] UsedFeatures = Array.Empty<string>();
    }

    public class Il2CppConfig
    {
        public bool CreateSymbolFiles;
    }

    public class EditorConfig
    {
        public string Il2CppDir;
        public string UnityVersion;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins = Array.Empty<Plugin>();
    }
}

namespace PlayerBuildProgramLibrary
{
    public record InputData(JsonNode Json)
    {
        public T Get<T>() where T : class, new() => Json[typeof(T).Name]?.Deserialize<T>(new JsonSerializerOptions {IncludeFields = true}) ?? new T();
    }

    public record BuildContext(InputData InputData)
    {
        public Backend Backend => Backend.Current;
    }

    public abstract class FeatureChecks
    {
        public abstract IEnumerable<string> Check(string[] usedFeatures);
    }

    public record Il2CppSources(NPath[] Files)
    {
        public NPath[] ForAny() => Files;
    }

    public record Il2CppGeneratedCode(Il2CppSources Sources);

    public record Il2CppCommandLine(Il2CppGeneratedCode GeneratedCode);

    public abstract class PlayerBuildProgramBase
    {
        protected readonly BuildContext m_Context;
        protected readonly NPath m_Artifacts;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildContext(new InputData(JsonNode.Parse(File.ReadAllText(args[0]))));
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            m_Artifacts = PlayerBuildConfig.ArtifactsPath;
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath Il2CppOutput => m_Artifacts.Combine("il2cppOutput");
        protected NPath LinkerOutput => m_Artifacts.Combine("LinkerOutput");
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Backup";
        protected NPath CoreCLRSharedFolder => $"{PlayerBuildConfig.PlayerPackage}/CoreCLR";
        protected string GameAssemblyName => "GameAssembly" + GeneratedCodeLibraryExtension;
        NPath Il2CppExecutable => $"{EditorConfig.Il2CppDir}/build/deploy/il2cpp";

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected abstract IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(
            IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory);

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            foreach (var warning in FeatureChecks.Check(PlayerBuildConfig.UsedFeatures))
                Console.Error.WriteLine($"warning: {warning}");

            NPath managed = $"{PlayerBuildConfig.StagingArea}/Managed";
            var files = FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data").ToList();
            if (!PlayerBuildConfig.UseIl2Cpp)
                files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir.Combine("Managed"), managed));
            else
            {
                m_Context.Backend.AddAction("UnityLinker", Array.Empty<NPath>(), new[] {managed}, $"{EditorConfig.Il2CppDir}/build/deploy/UnityLinker",
                    new[] {$"--directory={managed.InQuotes(SlashMode.Native)}", $"--out={LinkerOutput.InQuotes(SlashMode.Native)}"}, targetDirectories: new[] {LinkerOutput});

                if (!PlayerBuildConfig.GenerateIdeProject)
                {
                    string[] arguments = null;
                    var sources = SetupIl2CppIdeCommandLine(ref arguments).GeneratedCode.Sources.ForAny();
                    var buildLogic = MakePlatformBuildLogic(new EnvironmentData {Architecture = PlayerBuildConfig.Architecture});
                    var programs = buildLogic.ToolChains.ToDictionary(t => t, t => SetupGameAssembly(t, sources));
                    files.AddRange(SetupPostProcessingAndDeploymentOfIl2CppPrograms(programs, PlayerLibDir));
                }
            }

            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                files.AddRange(SetupCopyPlugin(plugin.AssetPath, PlayerPluginsDir.Combine(((NPath)plugin.AssetPath).FileName), plugin));
            files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerPluginsDir, BurstPluginSourcePath));
            return files.ToArray();
        }

        BuiltNativeProgram SetupGameAssembly(ToolChain toolChain, NPath[] sources)
        {
            NPath output = $"{m_Artifacts}/{toolChain.Architecture}/{GameAssemblyName}";
            m_Context.Backend.AddAction("Build GameAssembly", new[] {output}, sources, "clang++",
                new[] {"-arch", toolChain.Architecture, "-shared", "-o", output.InQuotes(SlashMode.Native)}.Concat(sources.Select(s => s.InQuotes(SlashMode.Native))).ToArray());
            return new BuiltNativeProgram(output);
        }

        protected IEnumerable<NPath> SetupAppInfo()
        {
            NPath appInfo = PlayerDataDir.Combine("app.info");
            m_Context.Backend.AddWriteTextAction(appInfo, $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}");
            return new[] {appInfo};
        }

        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            return new[] {CopyTool.Instance().Setup(pluginDest, pluginPath)};
        }

        protected Il2CppCommandLine SetupIl2CppIdeCommandLine(ref string[] arguments)
        {
            var cpp = Il2CppOutput.Combine("cpp");
            var sources = cpp.DirectoryExists() ? cpp.Files(null, true) : Array.Empty<NPath>();
            arguments = new[]
            {
                $"--platform={Il2CppPlatformName}",
                $"--directory={LinkerOutput.InQuotes(SlashMode.Native)}",
                $"--generatedcppdir={cpp.InQuotes(SlashMode.Native)}",
                $"--data-folder={Il2CppOutput.Combine("data").InQuotes(SlashMode.Native)}"
            };
            m_Context.Backend.AddAction("IL2CPP", sources, new[] {LinkerOutput}, Il2CppExecutable.ToString(), arguments,
                targetDirectories: new[] {Il2CppOutput.Combine("data")});
            return new Il2CppCommandLine(new Il2CppGeneratedCode(new Il2CppSources(sources)));
        }

        protected string GetIl2CppBuildScript(string architecture, string[] arguments, bool verbose)
        {
            return $"{Il2CppExecutable.InQuotes(SlashMode.Native)} {string.Join(" ", arguments)} --architecture={architecture}\n";
        }

        protected IEnumerable<NPath> SetupCopyIl2CppContentsForIDEProject(NPath destination, params string[] directories)
        {
            return directories.SelectMany(d => FilesHelper.SetupCopyOfExistingFilesInDirectory($"{destination}/IL2CPP/{d}", $"{EditorConfig.Il2CppDir}/{d}")).ToArray();
        }
    }

    public static class FilesHelper
    {
        public static NPath SetupCopyFileTo(NPath directory, NPath file) => CopyTool.Instance().Setup(directory.Combine(file.FileName), file);

        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath destination, NPath source, Func<NPath, bool> filter = null)
        {
            if (!source.DirectoryExists())
                return Array.Empty<NPath>();

            return SetupCopies(destination, source, source.Files(null, true).Where(f => filter == null || filter(f)));
        }

        public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(NPath destination, NPath source)
        {
            if (Backend.Current.Actions.Any(a => a.TargetDirectories.Contains(source.ToString())))
                return new[] {CopyTool.Instance().Setup(destination, source)};

            return SetupCopies(destination, source, Backend.Current.AllOutputFiles.Where(f => f.IsChildOf(source)));
        }

        static NPath[] SetupCopies(NPath destination, NPath source, IEnumerable<NPath> files)
        {
            return files.Select(f => CopyTool.Instance().Setup(destination.Combine(f.RelativeTo(source).ToString()), f)).ToArray();
        }

        public static string MakeValidFileName(string name) => string.Concat(name.Select(c => "/\\:*?\"<>|".Contains(c) ? '_' : c));
    }
}

// Stand-in for the host's build backend libraries (Bee): the backend records the actions it is
// given and runs nothing; the toolchain types carry what the build program reads.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public record BackendAction(string Name, string[] Inputs, string[] Outputs, string[] TargetDirectories, string CommandLine, string Text);

    public class Backend
    {
        public static Backend Current { get; set; } = new Backend();
        public List<BackendAction> Actions { get; } = new List<BackendAction>();
        public List<string> HashScannedExtensions { get; } = new List<string>();
        public IEnumerable<NPath> AllOutputFiles => Actions.SelectMany(a => a.Outputs).ToNPaths();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension) => HashScannedExtensions.Add(extension);

        /// <summary>
        /// This stub keeps only the name, files and joined command line; the real backend also
        /// applies the environment variables, response-file and output-checking settings when it
        /// runs the action.
        /// </summary>
        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executable, string[] arguments,
            bool supportResponseFile = false, Dictionary<string, string> environmentVariables = null, string[] allowedOutputSubstrings = null,
            bool allowUnexpectedOutput = true, bool allowUnwrittenOutputFiles = false, bool allowUnwrittenTargetDirectories = false,
            NPath[] orderOnlyInputs = null, string[] extraRuleSettings = null, NPath[] targetDirectories = null)
        {
            Actions.Add(new BackendAction(actionName, Strings(inputs), Strings(targetFiles), Strings(targetDirectories),
                string.Join(" ", arguments.Prepend(executable)), null));
        }

        public void AddWriteTextAction(NPath path, string text, string actionName = "WriteText")
        {
            Actions.Add(new BackendAction(actionName, Array.Empty<string>(), Strings(new[] {path}), Array.Empty<string>(), null, text));
        }

        static string[] Strings(NPath[] paths) => (paths ?? Array.Empty<NPath>()).Select(p => p.ToString()).ToArray();
    }

    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();
        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath destination, NPath source)
        {
            Backend.Current.AddAction("Copy", new[] {destination}, new[] {source}, "cp", new[] {"-R", source.InQuotes(SlashMode.Native), destination.InQuotes(SlashMode.Native)});
            return destination;
        }
    }

    public class FreezableList<T>
    {
        readonly List<T> m_Items = new List<T>();
        public void Add(IEnumerable<T> items) => m_Items.AddRange(items);
        public T[] ToArray() => m_Items.ToArray();
    }
}

namespace Bee.NativeProgramSupport
{
    public abstract class Sdk
    {
    }

    public record ToolChain(Sdk Sdk, string Architecture);

    public record BuiltNativeProgram(NPath Path);
}

namespace Bee.Toolchain.Xcode
{
    using Bee.Core;
    using Bee.NativeProgramSupport;

    public class XcodeSdk : Sdk
    {
    }

    public static class Lipo
    {
        public static NPath Setup(XcodeSdk sdk, NPath[] inputs)
        {
            NPath output = $"{inputs[0].Parent.Parent}/lipo/{inputs[0].FileName}";
            Backend.Current.AddAction("Lipo", new[] {output}, inputs, "lipo",
                inputs.Select(i => i.InQuotes(SlashMode.Native)).Prepend("-create").Concat(new[] {"-output", output.InQuotes(SlashMode.Native)}).ToArray());
            return output;
        }
    }
}

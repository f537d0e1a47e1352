// Stand-in for the editor's macOS code-signing library: records the copies and a codesign action.
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    public enum SignFlags
    {
        None = 0,
        NoHardenedRuntime = 1
    }

    static class CodeSign
    {
        public static void Setup(NPath path, NPath[] inputs, NPath[] outputs, SignFlags flags = SignFlags.None)
        {
            var arguments = new List<string> {"--force", "--sign", "-"};
            if (flags != SignFlags.NoHardenedRuntime)
                arguments.AddRange(new[] {"--options", "runtime"});
            arguments.Add(path.InQuotes(SlashMode.Native));
            Backend.Current.AddAction("CodeSign", outputs, inputs, "codesign", arguments.ToArray());
        }
    }

    public static class MacOSCodeSignDylibCopy
    {
        public static NPath Setup(NPath source, NPath destination, SignFlags flags = SignFlags.None)
        {
            CodeSign.Setup(CopyTool.Instance().Setup(destination, source), new[] {destination}, Array.Empty<NPath>(), flags);
            return destination;
        }
    }

    public static class MacOSCodeSignBundleCopy
    {
        public static IEnumerable<NPath> Setup(NPath source, NPath destination)
        {
            var files = FilesHelper.SetupCopyOfExistingFilesInDirectory(destination, source).ToArray();
            CodeSign.Setup(destination, files, Array.Empty<NPath>());
            return files;
        }
    }

    public static class MacOSCodeSignBundleInPlace
    {
        public static IEnumerable<NPath> Setup(NPath bundle, NPath executableSource, NPath[] inputs, string productName, NPath hashCache)
        {
            var executable = CopyTool.Instance().Setup($"{bundle}/Contents/MacOS/{productName}", executableSource);
            NPath signature = $"{bundle}/Contents/_CodeSignature/CodeResources";
            CodeSign.Setup(bundle, inputs.Append(executable).ToArray(), new[] {signature});
            return new[] {executable, signature};
        }
    }
}

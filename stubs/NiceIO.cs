// Stand-in for the NiceIO path library the host ships: only the members the build program uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NiceIO
{
    public enum SlashMode
    {
        Native
    }

    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = Regex.Replace(path.Replace('\\', '/'), "/{2,}", "/");
            if (m_Path.Length > 1)
                m_Path = m_Path.TrimEnd('/');
        }

        public static implicit operator NPath(string path) => new NPath(path);
        public override string ToString() => m_Path;

        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');
        public NPath Parent => m_Path.Contains('/') ? m_Path.Substring(0, Math.Max(m_Path.LastIndexOf('/'), 1)) : ".";
        public bool HasExtension(string extension) => Extension == extension.TrimStart('.');
        public bool FileExists() => File.Exists(m_Path);
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public string ReadAllText() => File.ReadAllText(m_Path);
        public bool IsChildOf(NPath parent) => m_Path.StartsWith(parent.m_Path + "/");
        public NPath Combine(string path) => $"{m_Path}/{path}";
        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath.m_Path, m_Path);
        public string InQuotes(SlashMode slashMode) => $"\"{m_Path.Replace('/', Path.DirectorySeparatorChar)}\"";

        public NPath[] Files(string[] extensions, bool recurse)
        {
            return Directory.GetFiles(m_Path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => new NPath(f))
                .Where(f => extensions == null || extensions.Any(f.HasExtension))
                .OrderBy(f => f.m_Path, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
    }
}

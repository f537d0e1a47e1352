// Stand-in for the editor's Xcode library (plist, pbxproj and scheme editing): plists and pbxproj
// files are parsed and written by plist-cil, the scheme is XML.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode
{
    public class PlistDocument
    {
        public PlistElementDict root;

        public void ReadFromString(string text) => root = new PlistElementDict((NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text)));
        public string WriteToString() => root.values.ToXmlPropertyList();
    }

    public class PlistElementDict
    {
        public readonly NSDictionary values;

        internal PlistElementDict(NSDictionary dict)
        {
            values = dict;
        }

        public void SetString(string key, string value) => values[key] = new NSString(value);

        public PlistElementArray CreateArray(string key)
        {
            var array = new NSArray(0);
            values[key] = array;
            return new PlistElementArray(array);
        }
    }

    public class PlistElementArray
    {
        readonly NSArray m_Array;

        internal PlistElementArray(NSArray array)
        {
            m_Array = array;
        }

        public PlistElementDict AddDict()
        {
            var dict = new NSDictionary();
            m_Array.Add(dict);
            return new PlistElementDict(dict);
        }

        public void AddString(string value) => m_Array.Add(new NSString(value));
    }

    public class PBXProject
    {
        NSDictionary m_Root;
        NSDictionary Objects => (NSDictionary)m_Root["objects"];

        public void ReadFromString(string text) => m_Root = (NSDictionary)ASCIIPropertyListParser.Parse(Encoding.UTF8.GetBytes(text));
        public string WriteToString() => "// !$*UTF8*$!\n" + m_Root.ToASCIIPropertyList();
        NSDictionary Object(object guid) => (NSDictionary)Objects[guid.ToString()];
        NSDictionary ProjectObject => Object(m_Root["rootObject"]);

        public string TargetGuidByName(string name)
        {
            // A name with no matching target makes First throw InvalidOperationException here;
            // Unity's PBXProject returns null instead.
            return ((NSArray)ProjectObject["targets"]).First(t => Object(t).ObjectForKey("name")?.ToString() == name).ToString();
        }

        /// <summary>
        /// Object ids here are 24 uppercase hex digits taken from an MD5 hash of the object's text,
        /// rehashed until unused, so the same input always gives the same ids; Unity's library
        /// makes random ones.
        /// </summary>
        string AddObject(NSDictionary obj)
        {
            var guid = obj.ToASCIIPropertyList();
            do
                guid = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(guid)), 0, 12);
            while (Objects.ContainsKey(guid));
            Objects[guid] = obj;
            return guid;
        }

        public void SetBuildProperty(string targetGuid, string name, string value)
        {
            foreach (var config in (NSArray)Object(Object(targetGuid)["buildConfigurationList"])["buildConfigurations"])
                ((NSDictionary)Object(config)["buildSettings"])[name] = new NSString(value);
        }

        NSDictionary BuildPhase(string targetGuid, string isa)
        {
            return ((NSArray)Object(targetGuid)["buildPhases"]).Select(Object).First(p => p["isa"].ToString() == isa);
        }

        public void SetShellScript(string targetGuid, string script)
        {
            BuildPhase(targetGuid, "PBXShellScriptBuildPhase")["shellScript"] = new NSString(script);
        }

        public string AddFile(string path)
        {
            var guid = AddObject(new NSDictionary {{"isa", "PBXFileReference"}, {"path", path}, {"sourceTree", "SOURCE_ROOT"}});
            ((NSArray)Object(ProjectObject["mainGroup"])["children"]).Add(new NSString(guid));
            return guid;
        }

        public void AddFileToBuildPhase(string targetGuid, string phaseIsa, string fileGuid)
        {
            ((NSArray)BuildPhase(targetGuid, phaseIsa)["files"]).Add(new NSString(AddObject(new NSDictionary {{"isa", "PBXBuildFile"}, {"fileRef", fileGuid}})));
        }

        public void AddExternalTargetDependency(string targetGuid, string projectPath, string remoteTargetGuid, string remoteName)
        {
            var projectFile = AddFile(projectPath);
            var proxy = AddObject(new NSDictionary
            {
                {"isa", "PBXContainerItemProxy"}, {"containerPortal", projectFile}, {"proxyType", "1"}, {"remoteGlobalIDString", remoteTargetGuid}, {"remoteInfo", remoteName}
            });
            var dependency = AddObject(new NSDictionary {{"isa", "PBXTargetDependency"}, {"name", remoteName}, {"targetProxy", proxy}});
            ((NSArray)Object(targetGuid)["dependencies"]).Add(new NSString(dependency));
            ProjectObject["projectReferences"] = new NSArray(new NSDictionary {{"ProjectRef", projectFile}});
        }
    }

    public class XcScheme
    {
        XDocument m_Document;

        public void ReadFromString(string text) => m_Document = XDocument.Parse(text);
        public void SetBuildConfigForLaunchAction(string config) => m_Document.Root.Element("LaunchAction").SetAttributeValue("buildConfiguration", config);
        public string WriteToString() => $"{m_Document.Declaration}\n{m_Document}\n";
    }
}

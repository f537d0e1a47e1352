// Stand-in for the IL2CPP build logic libraries: which toolchains build GameAssembly for an architecture.
using System.Linq;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Unity.IL2CPP.Api
{
    public class EnvironmentData
    {
        public string Architecture;
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public abstract class PlatformBuildLogic
    {
        public abstract ToolChain[] ToolChains { get; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
    public class MacOSXBuildLogic : PlatformBuildLogic
    {
        readonly Api.EnvironmentData m_Data;

        public MacOSXBuildLogic(Api.EnvironmentData data)
        {
            m_Data = data;
        }

        public override ToolChain[] ToolChains => (m_Data.Architecture == "x64ARM64" ? new[] {"x86_64", "arm64"} : new[] {m_Data.Architecture == "ARM64" ? "arm64" : "x86_64"})
            .Select(a => new ToolChain(new XcodeSdk(), a))
            .ToArray();
    }
}

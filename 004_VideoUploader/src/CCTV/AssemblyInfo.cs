using System.Reflection;

[assembly: AssemblyVersion(CCTV.AssemblyInfo.VERSION_STRING)]

namespace CCTV
{
    internal static class AssemblyInfo
    {
        internal const string VERSION_STRING = "4.3.6.203";
    }
}

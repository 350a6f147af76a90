// The plain stand-in for Rhino 9 (RhinoCommon and Rhino.Inside), not Rhino itself: see README.md.
namespace Rhino
{
    public static class RhinoApp
    {
        public static System.Version Version { get; } = new(9, 0, 0, 0);
    }
}

namespace Rhino.Runtime
{
    public class NotLicensedException(string message) : Exception(message);
}

namespace Rhino.Runtime.InProcess
{
    /// <summary>The in-process Rhino core: the stand-in has nothing to load or unload.</summary>
    public sealed class RhinoCore : IDisposable
    {
        public void Dispose() { }
    }
}

namespace RhinoInside
{
    public static class Resolver
    {
        /// <summary>The stand-in is referenced directly, so there is no assembly to resolve.</summary>
        public static void Initialize(string rhinoSystemDirectory) { }
    }
}

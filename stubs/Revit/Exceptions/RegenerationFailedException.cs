// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.Exceptions
{
    public class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException() { }
        public RegenerationFailedException(string message) : base(message) { }
    }
}

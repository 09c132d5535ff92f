using System.IO;

namespace JalvaRia.Common
{
    /// <summary>
    /// Creates the server end of the pipe the Explorer shell extension talks to.
    /// </summary>
    public interface IPipeFactory
    {
        Stream Create();
        void WaitForConnection(Stream s);
        bool IsMessageComplete(Stream s);
    }
}

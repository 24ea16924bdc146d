// Stand-in for the outside library HPSocketCS (not to be had here): only the types that NewsLib and
// the other stand-ins name.
namespace HPSocketCS
{
    public enum HandleResult
    {
        Ok
    }

    public enum SocketOperation
    {
        Connect,
        Send,
        Receive
    }

    /// <summary>
    /// The client that ClientConnectionBase passes as sender to OnError.
    /// </summary>
    public class TcpClient
    {
    }
}

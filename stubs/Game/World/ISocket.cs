// Stand-in for the game's ISocket: a peer's connection, known to the server by its host name.
public interface ISocket
{
    string GetHostName();
}

namespace irdb.server
{
    /// <summary>
    /// A part that the server starts before it listens.
    /// </summary>
    public interface Startable
    {
        void start();
    }
}

namespace Renvetec.Framework
{
    /// <summary>
    /// Reads and changes the streams of one camera, keyed by stream id.
    /// </summary>
    public interface IStreamConfiguration : ISimpleServiceAsync<int, IStream>
    {
    }

    /// <summary>
    /// The camera's sessions; nothing here calls a member of it yet.
    /// </summary>
    public interface ISessionManager
    {
    }
}

/*
 * Declares a camera with identity, model, hostname, stream configuration and session manager.
 */
namespace Renvetec.Framework
{
    public interface ICamera
    {
        string Id { get; }

        string Name { get; }

        string Model { get; }

        string Hostname { get; }

        IStreamConfiguration StreamConfiguration { get; }

        ISessionManager SessionManager { get; }
    }

}

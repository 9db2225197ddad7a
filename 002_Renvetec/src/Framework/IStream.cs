/*
 * Declares a stream model with an int Id, its camera, setting collections and a by-name indexer.
 */
namespace Renvetec.Framework
{
    public interface IStream : IModel<int>
    {
        string CameraId {get;}
        StreamSettingCollection Settings { get; set; }
        StreamSettingCollection SettingOptions { get; set; }
        object this[string name] { get; set; }
    }
}

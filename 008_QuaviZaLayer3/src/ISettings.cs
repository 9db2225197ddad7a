/*
 * Contract for loading and saving three TTL values and reading a license flag.
 */
namespace QuaviZa.Layer3
{
    public interface ISettings
    {
        void LoadSettings();
        void SaveSettings();
        int SMTtl { get; set; }
        int UPnPTtl { get; set; }
        int VideoTtl { get; set; }
        bool IsLicensed { get; }
    }
}

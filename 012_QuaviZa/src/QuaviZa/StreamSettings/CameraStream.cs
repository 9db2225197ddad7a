/*
 * Groups four independently settable references for one camera stream; nothing here links, checks
 * or initialises them, so each starts null.
 */
namespace QuaviZa.StreamSettings
{
    public class CameraStream
    {
        public SeldaVio.Renvetec.RenvetecDevice RenvetecDevice { get; set; }

        public Renvetec.UPnP.IDevice Device { get; set; }

        public Renvetec.Framework.ICamera Camera { get; set; }

        public Renvetec.Framework.IStream Stream { get; set; }

    }
}

using System.Threading.Tasks;

namespace SeldaVio.Renvetec
{
    public interface IRecordingAssociationProvider
    {
        /// <summary>
        /// The UDN of the recorder that records the camera; empty when none does.
        /// </summary>
        Task<string> GetAssociationAsync(string cameraUdn);
    }
}

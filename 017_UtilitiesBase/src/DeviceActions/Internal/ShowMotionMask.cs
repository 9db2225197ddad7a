/*
 * Logs the motion-detection masks of the selected devices as text grids of 0s and 1s.
 * RealPerformAction hands the devices to MainWindow.StartUpdate, which runs DisplayMotionMask for
 * each device. That method reads the grid width and the region list from the device's
 * MotionDetection service. It then formats each mask with GetFormattedMask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions.Internal
{
    internal class ShowMotionMask : InternalDeviceAction
    {
        public ShowMotionMask(IUpdateAgent updateAgent) : base(updateAgent) { }
        public override string Name
        {
            get { return "Show Motion Mask"; }
        }
        public override bool InternalOnly
        {
            get { return true; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Fetching all Motion Masks...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), DisplayMotionMask);
        }

        private void DisplayMotionMask(UpdateArgs args)
        {
            RenvetecDevice device = args.RenvetecDevice;
            IService motionDetection = Common.GetService(device.Device, "urn:schemas-dranetia-com:service:MotionDetection:1");
            // Devices without the MotionDetection service are skipped without any log entry.
            if (motionDetection == null)
                return;
            IAction getGridSize = motionDetection.AddAction("GetGridSize");
            getGridSize.Invoke();
            // Int32.Parse throws if the returned column count is not an integer.
            int columns = Int32.Parse(getGridSize.GetArgumentValue("columns"));
            IAction getMDRegions = motionDetection.AddAction("GetMDRegions");
            getMDRegions.Invoke();
            string regionList = getMDRegions.GetArgumentValue("regionList");
            // The region list is parsed as XML, and every mask element directly under any region
            // element is taken, at any depth. Each mask becomes a separate log entry.
            IEnumerable<string> regions = from region in XDocument.Parse(regionList).Descendants("region")
                                          from mask in region.Elements("mask")
                                          select mask.Value;
            foreach (string region in regions)
            {
                string formattedMask = GetFormattedMask(region, columns);
                UpdateAgent.LogInfo(device, formattedMask);
            }
        }

        /// <summary>
        /// Decodes the Base64 text to bytes and appends bits one at a time until ReadBit returns
        /// -1, adding a line break after every full row. With columns 4 and bits 10110010, the
        /// result is "1011", a newline, "0010", and a newline. A trailing partial row gets no
        /// break, and columns 0 throws DivideByZeroException at the modulo.
        /// </summary>
        private static string GetFormattedMask(string region, int columns)
        {
            StringBuilder formattedMask = new StringBuilder();
            byte[] savedMask = Base64.DecodeBytes(region);
            int numChars = 0;
            using (BitStreamReader read = new BitStreamReader(new MemoryStream(savedMask), false))
            {
                while (true)
                {
                    int nextBit = read.ReadBit();
                    if (nextBit == -1)
                    {
                        break;
                    }
                    formattedMask.Append(nextBit);
                    numChars++;
                    if (numChars % columns == 0)
                    {
                        formattedMask.AppendLine();
                    }
                }
            }
            return formattedMask.ToString();
        }
    }
}

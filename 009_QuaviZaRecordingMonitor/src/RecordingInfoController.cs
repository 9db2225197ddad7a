/*
 * Gathers recording information for cameras from network video recorders and publishes one
 * RecordInfo per camera through events. StartQuery clears the caches and runs QueryDevices on the
 * thread pool. QueryDevices first loads every recorder's file results into _results, then analyses
 * each camera in parallel against a grouped snapshot of those results, and raises QueryComplete at
 * the end. When UpdatesEnabled is on, device list Add and Remove notifications trigger the same
 * per-camera analysis. The cached per-camera result is then reused, or the camera is queried
 * again. _results and _cameraQueryResults are shared across threads and are only touched under a
 * lock on themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Renvetec.Controls;
using Renvetec.Core;
using Renvetec.Threading;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Collections;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;

namespace QuaviZa.RecordingMonitor
{
    public sealed class RecordingInfoController : IDisposable
    {
        public event EventHandler QueryComplete;

        public event EventHandler<RecordInfoEventArgs> RecordingInfoUpdated;

        /// <summary>
        /// Latest RecordInfo per camera UDN, replaced by OnRecordingInfo and read by
        /// GetCameraRecordInfo and DeviceUpdate.
        /// </summary>
        private readonly Dictionary<string, RecordInfo> _cameraQueryResults = new Dictionary<string, RecordInfo>();
        private readonly IDeviceList _devices;
        private readonly IQueryStrategy _strategy;
        /// <summary>
        /// Recorder file entries from the last QueryRecorders or Import, filtered per camera UDN
        /// when a camera is analysed.
        /// </summary>
        private readonly NsmFileResults _results = new NsmFileResults();
        private readonly ISmAttributes _smAttributes;
        private bool _updateEnabled;
        private readonly IDeviceFilterFactory _filterFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordingInfoController"/> class.
        /// </summary>
        /// <param name="devices">The devices.</param>
        /// <param name="strategyFactory">The strategy.</param>
        /// <param name="smAttributes">The sm attributes.</param>
        /// <param name="filterFactory">The filter Factory.</param>
        public RecordingInfoController(IDeviceList devices, IQueryStrategyFactory strategyFactory, ISmAttributes smAttributes, IDeviceFilterFactory filterFactory)
        {
            _devices = devices;
            _strategy = strategyFactory.GetStrategy(null, null);
            _smAttributes = smAttributes;
            _filterFactory = filterFactory;

            // Both association attributes are registered for camera devices because QueryCamera
            // resolves a camera's recorder through them.
            _smAttributes.RegisterAttribute("SYS_NvrAssoc", "urn:schemas-dranetia-com:device:Camera:1");
            _smAttributes.RegisterAttribute("SYS_NvrAssocRedundant", "urn:schemas-dranetia-com:device:Camera:1");

            // Initialize these attributes in a thread
            ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The returned values are discarded; these calls are made on a pool thread so
                    // the constructor does not wait on them.
                    _smAttributes.GetSmAttribute("SYS_NvrAssoc");
                    _smAttributes.GetSmAttribute("SYS_NvrAssocRedundant");
                });
        }

        /// <summary>
        /// Determines whether this instance is querying.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if this instance is querying; otherwise, <c>false</c>.
        /// </returns>
        public bool IsQuerying { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="RecordingInfoController"/> is reporting.
        /// </summary>
        /// <value><c>true</c> if reporting; otherwise, <c>false</c>.</value>
        public bool UpdatesEnabled
        {
            get { return _updateEnabled; }
            set
            {
                // Setting the same value twice returns here, so the handler is never subscribed
                // more than once.
                if (_updateEnabled == value)
                    return;

                _updateEnabled = value;
                if (_updateEnabled)
                {
                    _devices.CollectionChanged += DeviceUpdate;
                }
                else
                {
                    _devices.CollectionChanged -= DeviceUpdate;
                }
            }
        }

        public void StartQuery()
        {

            // The flag is set and the caches cleared before the work is queued, so callers see
            // IsQuerying true and no cached RecordInfo as soon as this returns; QueryDevices
            // resets the flag in its finally block.
            IsQuerying = true;
            Clear();
            ThreadPool.QueueUserWorkItem(o => QueryDevices());
        }

        /// <summary>
        /// Clears this instance. This removes <c>RecordInfo</c> being cached, not query results.
        /// </summary>
        public void Clear()
        {
            lock (_cameraQueryResults)
            {
                _cameraQueryResults.Clear();
            }
            lock (_results)
            {
                _results.Clear();
            }
        }

        /// <summary>
        /// Loads the specified XML file.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void Import(XmlReader reader)
        {
            lock (_results)
                _results.ReadXml(reader);
        }

        /// <param name="udn">The UDN.</param>
        public RecordInfo GetCameraRecordInfo(string udn)
        {
            lock (_cameraQueryResults)
            {
                RecordInfo result;
                _cameraQueryResults.TryGetValue(udn, out result);
                return result;
            }
        }

        /// <param name="device">The device.</param>
        public IEnumerable<NsmFileResult> GetQueryResults(IDevice device)
        {
            // The method is an iterator, so the lock is taken only when enumeration starts and is
            // held until the caller finishes or disposes the enumerator.
            lock (_results)
                foreach (var result in _results.Where(entry => entry.Udn == device.UDN))
                    yield return result;
        }

        /// <summary>
        /// Gets the query results.
        /// </summary>
        public IEnumerable<NsmFileResult> GetQueryResults()
        {
            lock (_results) 
                foreach (var result in _results)
                    yield return result;
        }


        private void DeviceUpdate(object sender, DeviceListNotificationEventArgs e)
        {
            // Only additions and removals are handled; any other action leaves the cache and
            // listeners untouched.
            if (e.Action != DeviceListNotificationAction.Add && e.Action != DeviceListNotificationAction.Remove)
                return;

            if (e.RenvetecDevice.Device == null || !UpdatesEnabled)
                return;
                                                    

            // The recorder list is snapshotted once per notification, and every camera queued
            // below shares that array.
            var nvrs = _devices.GetRenvetecDevices(_filterFactory.Create(FilterType.DeviceType, FilterMethod.AcceptAll, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1"))
                .ToArray();
            var cameras = e.RenvetecDevice.Device.GetDevices("urn:schemas-dranetia-com:device:Camera:1");

            foreach (var device in cameras)
            {
                var renvetecDevice = e.RenvetecDevice;
                var cameraInfo = GetCameraRecordInfo(device.UDN);
                var queryCamera = device;

                // A camera with no cached info is queried on the pool with no preloaded results,
                // so QueryCamera falls back to GetQueryResults; a cached camera gets its old info
                // republished at once.
                if (cameraInfo == null)
                    ThreadPool.QueueUserWorkItem(data => QueryCamera(renvetecDevice, queryCamera, nvrs));
                else
                    OnRecordingInfo(new RecordInfoEventArgs(cameraInfo, renvetecDevice, device));
            }
        }

        private void QueryDevices()
        {
            // Both lists are materialised once so the same snapshot feeds the recorder query and
            // the camera analysis.
            var nvrs = GetOnlineRecorders().ToList();
            var cameras = GetOnlineCameras().ToList();

            Trace.TraceInformation("RecordingMonitor: Starting search on {0} cameras and {1} nvrs", cameras.Count, nvrs.Count );

            try
            {
                // Recorders must be queried first because QueryCameras groups the _results that
                // QueryRecorders fills.
                QueryRecorders(nvrs, cameras);
                QueryCameras(nvrs, cameras);
            }
            catch (AggregateException aggregateException)
            {
                foreach (var exception in aggregateException.InnerExceptions)
                    Trace.TraceWarning("RecordingMonitor: An error occurred while retreiving data: {0}", exception);
            }
            finally
            {
                // Runs whether or not an aggregate failure was logged, so QueryComplete is raised
                // once per StartQuery.
                IsQuerying = false;
                OnQueryComplete();
            }
        }

        private void QueryCameras(List<RenvetecDevice> nvrs, List<DevicePair> cameras)
        {
            TaskQueue queue;
            Dictionary<string, NsmFileResult[]> groups;
            int cameraCount;
            var cameraInfoCounter = 0;

            // Create grouped collection of results.
            lock (_results)
                groups = _results
                    .GroupBy(result => result.Udn)
                    .ToDictionary(group => group.Key, group => group.ToArray());

            cameraCount = cameras.Count;

            Trace.TraceInformation("RecordingMonitor: Analyzing information for {0} cameras", cameraCount);
                                              
            queue = new TaskQueue(30);

            queue.StartParallelTask(cameras, camera =>
                {
                    // Tasks run in parallel, so the shared counter is advanced atomically to give
                    // each camera its own position number.
                    var cameraInfoCount = Interlocked.Increment(ref cameraInfoCounter);
                    Trace.TraceInformation("RecordingMonitor: Analyzing information for camera {0} of {1}",
                                            cameraInfoCount, cameraCount);

                    var renvetec = camera;
                    if (renvetec.Device == null)
                    {
                        Trace.TraceInformation("RecordingMonitor: Cameras device instance not found for camera {1}: {0}",
                                                renvetec.RenvetecDevice.UDN, cameraInfoCount);
                    }
                    else
                    {
                        NsmFileResult[] results;
                        groups.TryGetValue(renvetec.Device.UDN, out results);

                        // A camera with no recorder entries gets an empty array rather than null,
                        // which stops QueryCamera from going back to _results.
                        QueryCamera(renvetec.RenvetecDevice, renvetec.Device, nvrs, results ?? new NsmFileResult[0]);
                        Trace.TraceInformation("RecordingMonitor: Cameras query completed for camera {0}", cameraInfoCount);
                    }
                });
        }

        /// <summary>
        /// Queries the recorders to retrieve recording information.
        /// </summary>
        /// <param name="nvrs">The NVRs.</param>
        /// <param name="cameras">The cameras.</param>
        private void QueryRecorders(List<RenvetecDevice> nvrs, List<DevicePair> cameras)
        {
            Trace.TraceInformation("RecordingMonitor: Querying {0} recorders", nvrs.Count);

            // Get NVR information
            lock (_results)
            {
                // Clearing and refilling inside one lock means readers never see a half-loaded
                // set.
                _results.Clear();
                _results.AddRange(_strategy.GetRecorderFileResults(nvrs, cameras).ToArray());

                if (ShouldDumpContents())
                {
                    Trace.TraceInformation("RecordingMonitor: Created nvr_dump.xml file with {0} entries", _results.Count);

                    // For support cases, dump contents to a file
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "nvr_dump.xml");
                    using (var writer = new XmlTextWriter(path, Encoding.UTF8))
                    {
                        writer.Formatting = Formatting.Indented;
                        _results.WriteXml(writer);
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether [the contents of entire recording database should be dumped to a file].
        /// </summary>
        /// <returns> <c>true</c> if contents should be dumped; otherwise, <c>false</c>.</returns>
        private static bool ShouldDumpContents()
        {
            var value = Environment.GetEnvironmentVariable("EU_RM_DUMP_CONTENTS") ?? string.Empty;
            // Only the exact value 1, ignoring surrounding whitespace, enables the dump; an unset
            // variable becomes empty and yields false.
            return value.Trim() == "1";
        }

        private void QueryCamera(RenvetecDevice renvetec, IDevice camera, IEnumerable<RenvetecDevice> devices,
                                 NsmFileResult[] nsmFileResults = null)
        {
            var cameraInfo = new RecordInfo
                {
                    Udn = camera.UDN,
                    NvrAssociationUdn = RenvetecCommon.GetNvrAssociation(_smAttributes, camera) ?? string.Empty
                };
            // Results preloaded by QueryCameras are used as given; when none are passed, as from
            // DeviceUpdate, they are read from _results by the camera's UDN.
            var results = nsmFileResults ?? GetQueryResults(camera).ToArray();

            // test for nvr redundancy
            if (string.IsNullOrEmpty(cameraInfo.NvrAssociationUdn))
            {
                // With no configured association, the first recorder found in the results and
                // present in the device list is used; the lazy enumeration stops there, so later
                // addresses are never parsed.
                var nvrs = GetRecordingNvrs(results);
                foreach (var nvr in nvrs)
                {
                    cameraInfo.NvrAssociationUdn = nvr.UDN;
                    break;
                }
            }

            // find valid nvr
            if(!string.IsNullOrEmpty(cameraInfo.NvrAssociationUdn))
                cameraInfo.Nvr = devices.Shuffle().GetRenvetecDeviceByChildUdn(cameraInfo.NvrAssociationUdn);

            try
            {
                // A SOAP failure here is only logged, leaving the missing, total and availability
                // values at their defaults.
                CalculateMissingVideo(results, cameraInfo);
            }
            catch (SoapException soapException)
            {
                Trace.TraceError("An error occurred querying NVRs for recording information. {0}",
                                 soapException.ToString());
            }

            try
            {
                // For an offline root device both flags become No without any recording check; the
                // return still passes through finally, so the info is published.
                if (!camera.Root.IsOnline)
                {
                    cameraInfo.IsRecording = "No";
                    cameraInfo.HasVideo = "No";

                    return;
                }

                try
                {
                    // Example: at 12:00 with -5, an entry ending at 11:57 makes the camera count
                    // as recording, while one ending at 11:54 does not.
                    cameraInfo.IsRecording = IsRecording(results, -5)
                                                 ? "Yes"
                                                 : "No";
                }
                catch (SoapException)
                {
                    cameraInfo.IsRecording = "Error";
                }

                try
                {
                    cameraInfo.HasVideo = RenvetecCommon.HasVideo(camera)
                                              ? "Yes"
                                              : "No";
                }
                catch (SoapException)
                {
                    cameraInfo.HasVideo = "Error";
                }
            }
            catch (Exception)
            {
                // An IsRecording value already set is kept, HasVideo is always marked Error, and
                // the exception is rethrown after finally publishes the info.
                if (string.IsNullOrEmpty(cameraInfo.IsRecording))
                    cameraInfo.IsRecording = "Error";
                cameraInfo.HasVideo = "Error";
                throw;
            }
            finally
            {
                OnRecordingInfo(new RecordInfoEventArgs(cameraInfo, renvetec, camera));
            }
        }

        /// <param name="results">The results.</param>
        private IEnumerable<IDevice> GetRecordingNvrs(IEnumerable<NsmFileResult> results)
        {
            // Each distinct NSD string is parsed as an IP address, so a value that is not a valid
            // address throws FormatException while enumerating.
            var cached = results.Select(s => s.NSD).Distinct();
            foreach (var value in cached)
            {
                // Addresses unknown to the device list, or devices with no recorder subdevice, are
                // skipped rather than returned as null.
                var nvr = _devices.GetDevice(IPAddress.Parse(value));

                if (nvr == null)
                    continue;

                var nvrDevice = nvr.Device.GetDevice("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");
                if (nvrDevice == null)
                    continue;

                yield return nvrDevice;
            }
        }

        /// <param name="results">The results.</param>
        /// <param name="fudgeMinutes">The fudge minutes. (Negatives are subtracted from and positives are added to NOW)</param>
        private static bool IsRecording(IEnumerable<NsmFileResult> results, int fudgeMinutes = -5)
        {
            // DateTime.Now is read once per entry, so the threshold is local time shifted by
            // fudgeMinutes.
            return results.Any(entry => entry.EndTime >= DateTime.Now.AddMinutes(fudgeMinutes));
        }

        /// <param name="e">The <see cref="RecordInfoEventArgs"/> instance containing the event data.</param>
        private void OnRecordingInfo(RecordInfoEventArgs e)
        {
            lock (_cameraQueryResults)
            {
                // Removing before adding replaces an existing entry instead of throwing on a
                // duplicate key.
                if (_cameraQueryResults.ContainsKey(e.RecordInfo.Udn))
                {
                    _cameraQueryResults.Remove(e.RecordInfo.Udn);
                }

                _cameraQueryResults.Add(e.RecordInfo.Udn, e.RecordInfo);
            }

            // Listeners are called outside the lock, on whichever thread produced the info.
            OnRecordingInfoUpdated(e);
        }

        private static void CalculateMissingVideo(IEnumerable<NsmFileResult> results, RecordInfo info)
        {
            // Recording time is the plain sum of range lengths, and total time is the span covered
            // from the first start to the furthest end.
            SortedArrayList records = NsmFileResultToDateRanges(results);
            TimeSpan recordingTime = TimeSpan.Zero;
            TimeSpan missingTime = TimeSpan.Zero;
            TimeSpan totalTime = TimeSpan.Zero;

            // With no records all three spans stay zero, and availability is set to 0 instead of
            // dividing by zero.
            if (records.Count > 0)
            {
                // establish starting point
                var startPoint = ((DateRange)records[0]).StartDate;

                foreach (DateRange record in records)
                {
                    // sum recording time
                    recordingTime = recordingTime.Add(record.GetTimeSpan());
                    // Records come sorted, and startPoint is the furthest end seen so far. A
                    // record that starts after it leaves a gap. Example: 10:00-10:30 then
                    // 10:45-11:00 adds 15 minutes missing and 30 minutes total.
                    if (record.StartDate > startPoint)
                    {
                        // Continuing the example, 10:00-10:30 and 10:45-11:00 end with 45 minutes
                        // recorded, 15 missing and 60 total, giving availability 0.75.
                        missingTime = missingTime.Add(record.StartDate.Subtract(startPoint));
                        totalTime = totalTime.Add(record.EndDate.Subtract(startPoint));
                    }
                    else if (record.EndDate > startPoint)
                    {
                        // An overlapping record adds only the part past startPoint to the total
                        // but its full length to recording time, so overlaps can push availability
                        // above 1.
                        totalTime = totalTime.Add(record.EndDate.Subtract(startPoint));
                    }

                    if (record.EndDate > startPoint)
                    {
                        startPoint = record.EndDate;
                    }
                }
            }

            info.MissingVideo = missingTime;
            info.TotalVideo = totalTime;
            var totalmin = totalTime.TotalMinutes;
            info.Availibility= totalmin == 0 ? 0 : recordingTime.TotalMinutes / totalmin;
        }

        private static SortedArrayList NsmFileResultToDateRanges(IEnumerable<NsmFileResult> results)
        {
            var records = from DateRange record in
                              (from result in results
                               where (!result.SourceId.Contains("AudioOutput-1"))
                                select new DateRange(result.StartTime, result.EndTime)
                                )
                          select record;

           return new SortedArrayList(records.ToList());
        }

        private IEnumerable<RenvetecDevice> GetOnlineRecorders()
        {
            // A device counts as a recorder when it has an NVR subdevice; the query is lazy and is
            // evaluated when QueryDevices calls ToList.
            return from d in _devices.GetRenvetecDevices()
                   where (Common.GetDevice(d.Device, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1") != null)
                   select d;
        }

        private IEnumerable<DevicePair> GetOnlineCameras()
        {
            return _devices.GetDevicePairs("urn:schemas-dranetia-com:device:Camera:1");
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Only the explicit Dispose path does any work, which is just unsubscribing from
            // device list changes; queries already queued keep running.
            if (!disposing) return;

            UpdatesEnabled = false;
        }

        #endregion

        private void OnQueryComplete()
        {
            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot leave a null handler to invoke.
            var handler = QueryComplete;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnRecordingInfoUpdated(RecordInfoEventArgs e)
        {
            var handler = RecordingInfoUpdated;
            if (handler != null) handler(this, e);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Renvetec;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using SeldaVio.Renvetec.Recording;
using Renvetec.UPnP;
using ReactiveUI;

namespace QuaviZa
{
  [UsedImplicitly]
  public class ScheduleProvider : IScheduleProvider
  {
    // fields
    private readonly IRecorderList _recorderList;
    private readonly IDeviceList _deviceList;
    private readonly INsmActionProvider _nsmActionProvider;
    private readonly IRecordingAssociationProvider _recAssocProvider;

    public ScheduleProvider(IRecorderList recorderList, IDeviceList deviceList, INsmActionProvider nsmActionProvider,
      IRecordingAssociationProvider recAssocProvider)
    {
      _recorderList = recorderList;
      _deviceList = deviceList;
      _nsmActionProvider = nsmActionProvider;
      _recAssocProvider = recAssocProvider;
    }

    /// <summary>
    /// Gets the dranetia:RecordingSchedule:2 service of the NVR device that belongs to the specified device.
    /// </summary>
    /// <param name="d">The recording device.</param>
    /// <returns>
    /// A <see cref="TaskReport"/> containing the dranetia:RecordingSchedule:2 service, or an error if the NVR device
    /// or its service could not be found.
    /// </returns>
    private static ITaskReport<IService> GetRecordingScheduleService(IDevice d)
    {
      var nvrReport = TaskReport.ToTaskReport(
        d.GetChildDevices("urn:schemas-dranetia-com:device:NetworkVideoRecorder:1").FirstOrDefault(),
        "Failed to find NVR device for recorder with udn '{0}'",
        d.UDN);

      return nvrReport.SelectMany(nvr =>
      TaskReport.ToTaskReport(
        nvr.GetService("urn:schemas-dranetia-com:service:RecordingSchedule:2"),
        "Failed to find RecordingSchedule service for NVR device with udn '{0}'",
        nvr.UDN)
      );
    }

    private string QuerySchedule(IService service)
    {
      return ExecuteAction(service, "QuerySchedule", "scheduleQuery", "", "recordSchedule");
    }

    /// <summary>
    /// Executes an action of the provided service that uses the provided arguments and returns a single string value.
    /// </summary>
    /// <param name="service">The service that contains the action that's to be executed.</param>
    /// <param name="actionName">The name of the action that's to be executed.</param>
    /// <param name="argName">The name of the action argument that will be set prior to execution.</param>
    /// <param name="argValue">The value of the argument.</param>
    /// <param name="resultArgName">The name of the argument in which to expect the results of the query.</param>
    private string ExecuteAction(IService service, string actionName, string argName, string argValue,
      string resultArgName)
    {
      return ExecuteAction(service.AddAction(actionName), argName, argValue, resultArgName);
    }

    /// <summary>
    /// Executes the provided action using the provided arguments and returns a single string value.
    /// </summary>
    /// <param name="action">The action to execute.</param>
    /// <param name="argName">The name of the input argument that's to be set for the action.</param>
    /// <param name="argValue">The value of the input argument.</param>
    /// <param name="resultArgName">The name of the argument in which to expect the results of the action.</param>
    private string ExecuteAction(IAction action, string argName, string argValue, string resultArgName)
    {
      try
      {
        action.AddArgument(argName, argValue);
        action.Invoke();

        return action.GetArgumentValue(resultArgName);
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Executes a dranetia:RecordingSchedule:2 action that has no return value.
    /// </summary>
    /// <param name="service">The service that contains the action that's to be executed.</param>
    /// <param name="actionName">The name of the action that's to be executed.</param>
    /// <param name="argName">The name of the action argument that will be set prior to execution.</param>
    /// <param name="argValue">The value of the argument.</param>
    /// <returns>
    /// A <see cref="TaskReport"/> with a value of <see cref="Unit"/> if the action succeeds; otherwise an error report.
    /// </returns>
    private ITaskReport<Unit> ExecuteAction(IService service, string actionName, string argName, string argValue)
    {
      return ExecuteAction(service.AddAction(actionName), argName, argValue);
    }

    /// <summary>
    /// Executes a dranetia:RecordingSchedule:2 action that has no return value.
    /// </summary>
    /// <param name="action">An action of the dranetia:RecordingSchedule:2 service.</param>
    /// <param name="argName">The name of the argument to set.</param>
    /// <param name="argValue">The value of the argument.</param>
    private ITaskReport<Unit> ExecuteAction(IAction action, string argName, string argValue)
    {
      try
      {
        action.AddArgument(argName, argValue);
        action.Invoke();

        return TaskReport.ToTaskReport(Unit.Default);
      }
      catch (Exception ex)
      {
        var result = GetErrorReport<Unit>(
          "Failed to execute '{0}' action for device at {1}",
          action.Name, action.Service.EventSubURL.Host);

        Trace.TraceError("RecordingSchedules: {0}", ex.GetFormattedException());

        return result;
      }
    }

    /// <summary>
    /// Gets the dranetia:RecordingSchedule:2 service associated with each recording device in the system.
    /// </summary>
    /// <remarks>
    /// This method will query each device in the system every time it's called.
    /// </remarks>
    /// <returns>An <see cref="IEnumerable{T}"/> containing each dranetia:RecordingSchedule:2 service.</returns>
    private IEnumerable<ITaskReport<IService>> GetRecordingScheduleServices()
    {
      return _recorderList.GetRecorders().Select(rec => GetRecordingScheduleService(rec.Device));
    }

    public Task<Schedule[]> GetAsync()
    {
      return GetAsync(RxApp.TaskpoolScheduler);
    }

    public async Task<Schedule[]> GetAsync(IScheduler scheduler)
    {
      return await Observable.Start(
        () =>
        {
          // get schedules from the recorder
          var recorderResults =
            GetRecordingScheduleServices()
            .AsParallel()
            .Where(svc => svc.IsSuccessful)
            .Select(svc => new {svc, result = QuerySchedule(svc.Result)})
            .Where(a => !string.IsNullOrEmpty(a.result))
            .Select(a => new {a.svc, recorderSchedule = Xml.FromXmlString(new RecordSchedule(), a.result)});

          // Entries from every recorder are flattened and grouped by EntryGroup, so one Schedule
          // gathers same-named groups across recorders. Inside each Schedule, entries are grouped
          // again by recorder udn into one RecordSchedule per device. Example: group "Night" with
          // two entries on recorder A and one on recorder B gives one Schedule holding two
          // RecordSchedules, with two entries and one entry.
          return
            recorderResults
            .SelectMany(a => a.recorderSchedule.ScheduleEntries, (a, entry) => new {a, entry})

            // we'll only combine entries from the same recorder
            .Select(a => new {schedule = new {a.a.recorderSchedule.DeviceUDN, a.entry}})
            .GroupBy(schedule => schedule.schedule.entry.EntryGroup, schedule => schedule.schedule)
            .Select(schedules => new {name = schedules.Key, schedules})

            // we won't place schedules from the same device inside their own RecordingSchedule object
            .Select(
              a => new
                {
                  a.name,
                  recSchedules =

                    // group all schedules by device udn
                    a.schedules.GroupBy(s => s.DeviceUDN)

                    // select the schedule entries for each device udn
                    .Select(g => new {deviceSchedules = g, schedulesEntries = g.Select(ds => ds.entry).ToList()})

                    // place the entries into a RecordSchedule object
                    .Select(
                      b =>
                      new RecordSchedule {DeviceUDN = b.deviceSchedules.Key, ScheduleEntries = b.schedulesEntries})

                    .ToList()
                })
            .Select(a => new Schedule {Name = a.name, RecordingSchedules = a.recSchedules})
            .ToArray();
        },
        scheduler);
    }

    public Task<ITaskReport<Unit>> SaveAsync(ScheduleModel schedule)
    {
      return SaveAsync(schedule, RxApp.TaskpoolScheduler);
    }

    public async Task<ITaskReport<Unit>> SaveAsync(ScheduleModel schedule, IScheduler scheduler)
    {
      Trace.TraceInformation(
        "RecordingSchedules: Saving schedule {0} with {1} schedule entries",
        schedule.Name, schedule.RecordingSchedules.Sum(x => x.ScheduleEntries.Count));

      // Audio recording is set up before any schedule entry is written, so entries that reference
      // audio find it already enabled on the managing server.
      await EnsureAudioChannelsForUdns(GetDeviceUdns(schedule).ToArray());

      return await Observable.Start(
        () => ForEachScheduleEntryWithRecorder(schedule, SaveScheduleEntryForRecorder).ToUnitTaskReport(),
        scheduler);
    }

    public Task<ITaskReport<Unit>> SaveAsync(IEnumerable<ScheduleModel> schedule)
    {
      return SaveAsync(schedule, RxApp.TaskpoolScheduler);
    }

    public async Task<ITaskReport<Unit>> SaveAsync(IEnumerable<ScheduleModel> schedules, IScheduler scheduler)
    {
      var schedulesArray = schedules.ToArray();

      // The udn sequence is deferred and is enumerated inside EnsureAudioChannelsForUdns, after
      // the schedules have been copied into an array.
      var deviceUdns = schedulesArray.SelectMany(sch => GetDeviceUdns(sch), (sch, udn) => udn);
      await EnsureAudioChannelsForUdns(deviceUdns);

      return await Observable.Start(
        () => ForEachScheduleEntryWithRecorder(schedulesArray, SaveScheduleEntryForRecorder).ToUnitTaskReport(),
        scheduler);
    }

    /// <summary>Executes the provided func for every <see cref="ScheduleEntry"/> in <paramref name="schedules"/>.</summary>
    /// <typeparam name="TResult">The result type of <paramref name="func"/>.</typeparam>
    /// <param name="schedules">A collection of <see cref="ScheduleModel"/>s to iterate over.</param>
    /// <param name="func">
    /// The func to execute for each <see cref="ScheduleEntry"/> in <paramref name="schedules"/>. The value is the udn
    /// of the recorder on which the schedule resides.
    /// </param>
    /// <returns>
    /// A collection of <see cref="TaskReport"/>s that contain the result of <paramref name="func"/> for each schedule
    /// entry in <paramref name="schedules"/>.
    /// </returns>
    protected IEnumerable<ITaskReport<TResult>> ForEachScheduleEntryWithRecorder<TResult>(
      IEnumerable<ScheduleModel> schedules,
      Func<string, Func<EditableModel<ScheduleEntry>, ITaskReport<TResult>>> func)
    {
      return schedules.SelectMany(schedule => ForEachScheduleEntryWithRecorder(schedule, func),
                                  (schedule, result) => result);
    }

    /// <summary>Executes the provided func for every <see cref="ScheduleEntry"/> in <paramref name="schedule"/>.</summary>
    /// <typeparam name="TResult">The result type of the created funcs.</typeparam>
    /// <param name="schedule">The <see cref="ScheduleModel"/> to iterate over.</param>
    /// <param name="funcCreator">
    /// Creates the func to execute for each <see cref="ScheduleEntry"/> in <paramref name="schedule"/> from the
    /// udn of the recorder on which the schedule resides; the created func receives the <see cref="ScheduleEntry"/>
    /// that was found.
    /// </param>
    /// <returns>
    /// A collection of <see cref="TaskReport"/>s that contain the result of the created func for each schedule
    /// entry in <paramref name="schedule"/>.
    /// </returns>
    protected IEnumerable<ITaskReport<TResult>> ForEachScheduleEntryWithRecorder<TResult>(ScheduleModel schedule,
      Func<string, Func<EditableModel<ScheduleEntry>, ITaskReport<TResult>>> funcCreator)
    {
      // the action(s) that we invoke as well as the RecordingSchedule:2 object only accepts schedule
      // entries that occur on the same device together so we'll go ahead and encapsulate that logic
      // by grouping all of the schedule entries by the recording device (through its associated
      // RecordingSchedule:2 service) and invoking the provided func at that time

      // group schedule entries by device udn
      return schedule.RecordingSchedules
                     .SelectMany(
                       rs => rs.ScheduleEntries,
                       (rs, se) => new {rs, se})

                     .GroupBy(a => a.rs.DeviceUdn, a => a.se)
                     .Select(g => new {g, func = funcCreator(g.Key)})
                     .SelectMany(
                       a => a.g,
                       (a, se) => a.func(se)
                     );
    }

    /// <summary>
    /// Entries already in the Saved state are skipped. If nothing is left, success is returned
    /// without contacting the recorder.
    /// </summary>
    private ITaskReport<Unit> SaveSchedules(string deviceUdn, IEnumerable<EditableModel<ScheduleEntry>> schedules)
    {
      Trace.TraceInformation("RecordingSchedules: Locating recorder with udn '{0}'", deviceUdn);

      var schedulesArray =
        schedules
          .Where(x => x.State != ModelState.Saved)
          .ToArray();

      if (schedulesArray.Length == 0)
        return TaskReport.ToTaskReport(Unit.Default);

      var recorderServiceResult = GetRecordingScheduleByUdn(deviceUdn);

      // A failed service lookup short-circuits to that error. Otherwise each remaining entry is
      // saved against the same service.
      return recorderServiceResult.SelectMany(x => schedulesArray, SaveScheduleEntry);
    }

    /// <summary>
    /// Gets the dranetia:RecordingSchedule:2 service associated with the recording device whose udn is
    /// <paramref name="deviceUdn"/> in the system.
    /// </summary>
    /// <param name="deviceUdn">The udn of a recording device.</param>
    /// <returns>The dranetia:RecordingSchedule:2 service of the associated device.</returns>
    private ITaskReport<IService> GetRecordingScheduleByUdn(string deviceUdn)
    {
      return GetRecorderByUdn(deviceUdn).SelectMany(rec => GetRecordingScheduleService(rec.Device));
    }

    /// <summary>
    /// Gets the recording device whose udn is <paramref name="deviceUdn"/> in the system.
    /// </summary>
    /// <param name="deviceUdn">The udn of a recording device.</param>
    /// <returns>The recording device, or an error if it could not be found.</returns>
    private ITaskReport<SeldaVio.Renvetec.RenvetecDevice> GetRecorderByUdn(string deviceUdn)
    {
      return
        TaskReport.ToTaskReport(
          _recorderList.GetRecordersByUdn(deviceUdn).FirstOrDefault(),
          "Failed to find recorder with udn '{0}'",
          deviceUdn);
    }

    private ITaskReport<Unit> SaveScheduleEntry(IService service, EditableModel<ScheduleEntry> scheduleEntry)
    {
      var schedule = scheduleEntry.Value;

      try
      {
        // The logical operation is stopped before the switch, so it brackets only the trace output
        // and not the device calls.
        Trace.CorrelationManager.StartLogicalOperation();

        Trace.TraceInformation("RecordingSchedules: {0} schedule entry {1} on recorder with udn '{2}'",
                               scheduleEntry.State, schedule.EntryNumber, service.Device.UDN);

        var xml = schedule.ToXElement().ToString();
        Trace.TraceInformation(xml);

        Trace.CorrelationManager.StopLogicalOperation();

        switch (scheduleEntry.State)
        {
          case ModelState.Added:
            {
              var action = service.AddAction("AddScheduleEntry");
              action.AddArgument("scheduleEntry", xml);
              action.Invoke();

              var updatedValue = action.GetArgumentValue("entryNumber");
              // For a new entry, the recorder assigns its number. Writing that number back lets a
              // later Modify or Delete address the same entry. A non-numeric reply throws and
              // becomes an error report.
              schedule.EntryNumber = int.Parse(updatedValue);

              break;
            }
          case ModelState.Modified:
            {
              var action = service.AddAction("ModifyScheduleEntry");
              action.AddArgument("scheduleEntry", xml);
              action.Invoke();

              var updatedValue = action.GetArgumentValue("entryNumber");
              // On modify, the number the recorder returns also replaces the local one.
              schedule.EntryNumber = int.Parse(updatedValue);
              break;
            }
          case ModelState.Saved:
            break;
          case ModelState.Deleted:
            // Delete addresses the entry only by its number, so the XML built above goes unused in
            // this case.
            var entryNumber = schedule.EntryNumber.ToString();
            return
              ExecuteAction(service, "DeleteScheduleEntry", "entryNumber", entryNumber);

          default:
            // An unknown state throws NotSupportedException. The filter below rethrows it instead
            // of turning it into an error report, so it reaches the caller.
            throw new NotSupportedException();
        }

        return TaskReport.ToTaskReport(Unit.Default);
      }
      catch (NotSupportedException)
      {
        throw;
      }
      catch (Exception ex)
      {
        var result = GetErrorReport<Unit>(
          "Failed to save schedule entry with id '{0}' to recorder with udn '{1}' for schedule '{2}'",
          schedule.EntryNumber, service.Device.UDN, schedule.EntryGroup);

        Trace.TraceError(schedule.ToXElement().ToString());
        // Trace.Fail reports through the configured listeners. With the default listener this can
        // show an assert dialog in debug runs.
        Trace.Fail(ex.GetFormattedException());

        return result;
      }
    }

    public Task<ITaskReport<Unit>> DeleteAsync(Schedule schedule)
    {
      return DeleteAsync(schedule, RxApp.TaskpoolScheduler);
    }

    public async Task<ITaskReport<Unit>> DeleteAsync(Schedule schedule, IScheduler scheduler)
    {
      return await Observable.Start(
        () =>
        {
          // The schedule is deleted once per recorder, using its name as the group id, no matter
          // how many RecordingSchedules that recorder has.
          var deviceSchedules =
            from rs in schedule.RecordingSchedules
            group rs by rs.DeviceUDN
            into g
            select g;

          // The SelectMany result is lazy, so each delete runs only when the returned report is
          // enumerated or combined.
          return
            deviceSchedules.SelectMany(
              g => DeleteSchedule(g.Key, schedule));
        },
        scheduler);
    }

    private ITaskReport<Unit> DeleteSchedule(string udn, Schedule schedule)
    {
      var recorderServiceResult = GetRecordingScheduleByUdn(udn);
      // The whole entry group is removed by name in a single call, not entry by entry.
      return recorderServiceResult.SelectMany(svc => ExecuteAction(svc, "DeleteScheduleEntryGroup", "groupID", schedule.Name));
    }

    /// <summary>
    /// Gets a <see cref="TaskReport"/> with <see cref="TaskReport{T}.IsSuccessful"/> of <see langword="false"/> and the
    /// <see cref="TaskReport{T}.Error"/> of the formatted <paramref name="format"/>.
    /// </summary>
    /// <typeparam name="T">The Type that the <see cref="TaskReport{T}"/> encapsulates.</typeparam>
    /// <param name="format">The format of the error report.</param>
    /// <param name="args">The args to use to format <paramref name="format"/>.</param>
    /// <returns>
    /// A <see cref="TaskReport"/> with <see cref="TaskReport{T}.IsSuccessful"/> of <see langword="false"/> and the
    /// <see cref="TaskReport{T}.Error"/> of the formatted <paramref name="format"/>.
    /// </returns>
    [StringFormatMethod("format")]
    private static ITaskReport<T> GetErrorReport<T>(string format, params object[] args)
    {
      // The message is both traced and carried in the report, so callers receive the same text as
      // the log.
      var err = string.Format(format, args);

      Trace.TraceError("RecordingSchedules: {0}", err);
      return TaskReport.ToErrorReport<T>(err);
    }

    /// <summary>
    /// Gets a collection of the device udns contained in the specified <paramref name="schedule"/>.
    /// </summary>
    private static IEnumerable<string> GetDeviceUdns(ScheduleModel schedule)
    {
      return
        from rs in schedule.RecordingSchedules
        from se in rs.ScheduleEntries
        from svo in se.Value.ScheduleVideoOutputs
        where svo.OutputURI != null && svo.OutputURI != "*/*"
        select new {svo, parts = svo.OutputURI.Split(new[] {'/'})}
        into a
        where a.parts.Length == 2
        select a.parts[0];
    }

    /// <summary>
    /// Ensure recorded audio channels on the specified list of recorders are accounted for.
    /// </summary>
    private async Task EnsureAudioChannelsForUdns(IEnumerable<string> deviceUdns)
    {
      // A null answer from the NSM is treated as not recording.
      Func<IPEndPoint, IDevice, bool> recordingForAudio = (ip, device) => _nsmActionProvider.GetRecordingForService(ip, device, "urn:schemas-dranetia-com:service:AudioOutput:1") ?? false;
      Func<IPEndPoint, IDevice, bool> recordingForVideo = (ip, device) => _nsmActionProvider.GetRecordingForService(ip, device, "urn:schemas-dranetia-com:service:VideoOutput:1") ?? false;

      var recorderUdns = await this.GetRecorderUdns(deviceUdns);

      // get all nsm enabled recorders
      var recorders = 
        from recAssoc in recorderUdns
        let recorder = _deviceList.GetRenvetecDeviceByChildUdn(recAssoc.Item1)
        where _nsmActionProvider.IsNsm(recorder)
        let recEp = _nsmActionProvider.GetNsmEndPoint(recorder)
        from devUdn in recAssoc.Item2
        let device = _deviceList.GetChildDevice(devUdn)
        select new { recEp, device };

      // get all video only devices
      var recorderVideoOnlyDevices =
        from dev in recorders
        let video = recordingForVideo(dev.recEp, dev.device)
        let audio = recordingForAudio(dev.recEp, dev.device)
        where video && !audio
        select new
        {
          recEp = dev.recEp,
          device = dev.device
        };

      foreach (var recDev in recorderVideoOnlyDevices)
      {
        var audioDeviceId = recDev.device.GetFullyQualifiedServiceId("urn:schemas-dranetia-com:service:AudioOutput:1");
        // A camera with no AudioOutput service is skipped.
        if (audioDeviceId == null)
          continue; // no audio ability

        var audioDevice = _nsmActionProvider.GetDevice(recDev.recEp, audioDeviceId);
        // If the NSM does not know the audio device yet, it is created from the camera's root
        // description before recording is switched on. Without this, the set call would have
        // nothing to target.
        if (audioDevice == null)
        {
          // create audio device
          var descriptionUrl = recDev.device.Root.DeviceDescriptionUrl.ToString();
          _nsmActionProvider.CreateAudioDevice(recDev.recEp, audioDeviceId, descriptionUrl);
        }

        // Audio recording is enabled both for newly created and for already existing audio
        // devices.
        _nsmActionProvider.SetRecordingForService(recDev.recEp, recDev.device, "urn:schemas-dranetia-com:service:AudioOutput:1", true);
      }
    }

    /// <summary>Gets the appropriate Func for saving a <see cref="ScheduleEntry"/> with the specified recorder.</summary>
    /// <remarks>This method enables overriding NSM specific functionality without bastardizing base implementation.</remarks>
    /// <param name="recorderUdn">The UDN of the recorder on which to save the schedules.</param>
    /// <returns>The appropriate <see cref="Func{T,TResult}"/> for saving a <see cref="ScheduleEntry"/>.</returns>
    protected virtual Func<EditableModel<ScheduleEntry>, ITaskReport<Unit>>
      SaveScheduleEntryForRecorder(string recorderUdn)
    {
      Trace.TraceInformation("RecordingSchedules: Locating recorder with udn '{0}'", recorderUdn);
      var recorderTask = GetRecorderByUdn(recorderUdn);

      // A lookup failure is captured once and then returned for every entry of this recorder, with
      // no further device calls.
      if (!recorderTask.IsSuccessful)
        return se => recorderTask.ToUnitTaskReport();

      var recorder = recorderTask.Result;

      // Recorders not managed by an NSM are written through their own RecordingSchedule service.
      // NSM-managed recorders go through the NSM endpoint instead.
      if (!_nsmActionProvider.IsNsm(recorder))
      {
        var service = GetRecordingScheduleService(recorder.Device);

        if (!service.IsSuccessful)
          return se => service.ToUnitTaskReport();

        // The service is resolved once here and reused for every entry of this recorder.
        return scheduleEntry => SaveScheduleEntry(service.Result, scheduleEntry);
      }

      var ep = _nsmActionProvider.GetNsmEndPoint(recorder);

      return scheduleEntry => SaveNsmScheduleEntry(ep, recorderUdn, scheduleEntry);
    }

    /// <summary>
    /// Invokes the correct action to save a schedule entry based on the specified <paramref name="scheduleEntry"/> 
    /// <see cref="EditableModel{T}.State"/> when blocking an NSM device.
    /// </summary>
    /// <param name="nsmEp">The <see cref="IPEndPoint"/> of the NSM blocking the device.</param>
    /// <param name="recorderUdn">The UDN of the blocked device.</param>
    /// <param name="scheduleEntry">The schedule entry to save.</param>
    /// <returns>
    /// A <see cref="TaskReport"/> with a <see cref="TaskReport{T}.Value"/> of <see cref="Unit"/> and 
    /// <see cref="TaskReport{T}.IsSuccessful"/> of <see langword="true"/> on success; a <see cref="TaskReport"/> with
    /// <see cref="TaskReport{T}.Value"/> of <see langword="null"/> and <see cref="TaskReport{T}.IsSuccessful"/> of
    /// <see langword="false"/> on failure.
    /// </returns>
    private ITaskReport<Unit> SaveNsmScheduleEntry(IPEndPoint nsmEp, string recorderUdn,
      EditableModel<ScheduleEntry> scheduleEntry)
    {
      var schedule = scheduleEntry.Value;

      // The finally block stops this logical operation on every path, including the unknown-state
      // return and exceptions.
      Trace.CorrelationManager.StartLogicalOperation();

      Trace.TraceInformation("RecordingSchedules: {0} schedule entry {1} on NSM with udn '{2}'",
        scheduleEntry.State, schedule.EntryNumber, recorderUdn);

      var xml = schedule.ToXElement().ToString();
      Trace.TraceInformation(xml);

      try
      {
        switch (scheduleEntry.State)
        {
          case ModelState.Modified:
          // New and modified entries go through the same NSM save call. The NSM returns no entry
          // number, so EntryNumber is left unchanged.
          case ModelState.Added:
            _nsmActionProvider.SaveScheduleEntry(nsmEp, schedule, _deviceList);
            break;
          case ModelState.Deleted:
            _nsmActionProvider.DeleteScheduleEntry(nsmEp, schedule, _deviceList);
            break;
          case ModelState.Saved:
            break;
          default:
            // Here an unknown state gives an error report instead of throwing, unlike the
            // direct-recorder path.
            return GetErrorReport<Unit>("ScheduleEntry in an unknown State '{0}'", scheduleEntry.State);
        }

        return TaskReport.ToTaskReport(Unit.Default);
      }
      catch (Exception e)
      {
        var result = GetErrorReport<Unit>("Failed to create schedule for recorder with udn '{0}'", recorderUdn);
        Trace.TraceError(e.GetFormattedException());
        return result;
      }
      finally
      {
        Trace.CorrelationManager.StopLogicalOperation();
      }
    }

    /// <summary>
    ///   Gets the udns of the recorders associated with the specified devices.
    /// </summary>
    /// <returns>
    ///   For each recorder, its udn together with the distinct udns of the specified devices that it records.
    /// </returns>
    private async Task<Tuple<string, string[]>[]> GetRecorderUdns(IEnumerable<string> deviceUdns)
    {
      var nvrDeviceUdns = await GetRecAssocPairs(deviceUdns);

      // Pairs are grouped by recorder udn and the device udns are de-duplicated. Example: (R1,C1),
      // (R1,C1), (R1,C2) becomes (R1, [C1, C2]).
      return
      nvrDeviceUdns
        .GroupBy(recPair => recPair.Item1, recPair => recPair.Item2)
        .Select(g => Tuple.Create(g.Key, g.Distinct().ToArray()))
        .ToArray();
    }

    /// <summary>
    ///   Gets pairs of the associated recorder udn and the device udn for each of the specified devices.
    /// </summary>
    private async Task<List<Tuple<string, string>>> GetRecAssocPairs(IEnumerable<string> deviceUdns)
    {
      var nvrDeviceUdns = new List<Tuple<string, string>>();

      // Associations are fetched one after another, with each await finishing before the next udn.
      // Duplicate udns are queried again and removed later by the grouping.
      foreach (var udn in deviceUdns)
      {
        var nvrUdn = await _recAssocProvider.GetAssociationAsync(udn);
        nvrDeviceUdns.Add(Tuple.Create(nvrUdn, udn));
      }

      return nvrDeviceUdns;
    }
  }
}

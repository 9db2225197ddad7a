/*
 * Wraps a value with an edit state (saved, modified, deleted, added) so wrapped values can be
 * combined, and keeps a UI-bound list of device pairs in step with a device list's change stream.
 * EditableModel<T> instances come from static factories, and the Mark methods run a caller action
 * on the value before switching state; Select chains a function that returns another wrapped value
 * and picks the combined state by priority. DevicePairList fills itself from a background snapshot
 * query and from Changed notifications, then adds, removes or clears itself, with every list
 * mutation marshalled to the main thread scheduler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec;
using ReactiveUI;
using SeldaVio;
using Renvetec.UPnP;
using System.Reactive.Linq;
using System.Reactive;

namespace QuaviZa
{
    public static class EditableModel
    {
        /// <summary>
        /// Maps a ModelState to the matching factory; any state outside the four handled cases
        /// throws NotSupportedException.
        /// </summary>
        public static EditableModel<T> Model<T>(ModelState state, T value) 
        {
            switch(state)
            {
                case ModelState.Saved:
                    return EditableModel<T>.Clean(value);

                case ModelState.Modified:
                    return EditableModel<T>.Dirty(value);

                case ModelState.Deleted:
                    return EditableModel<T>.Delete(value);

                case ModelState.Added:
                    return EditableModel<T>.New(value);

                default:
                    throw new NotSupportedException();
            }
        }
        public static EditableModel<T> Dirty<T>(T value)
        {
            return EditableModel<T>.Dirty(value);
        }

        public static EditableModel<T> Clean<T>(T value)
        {
            return EditableModel<T>.Clean(value);
        }

        public static EditableModel<T> Delete<T>(T value)
        {
            return EditableModel<T>.Delete(value);
        }

        public static EditableModel<T> New<T>(T value)
        {
            return EditableModel<T>.New(value);
        }
    }

    public class EditableModel<T>
    {
        public T Value {get; private set;}
        public ModelState State {get; private set;}

        public bool IsClean
        {
            get {
                return State == ModelState.Saved;
            }
        }

        public bool IsDirty
        {
            get {
                return State == ModelState.Modified;
            }
        }

        /// <summary>
        /// Private, so instances come only from the static factories.
        /// </summary>
        EditableModel(T value, ModelState state)
        {
            Value = value;
            State = state;
        }

        public static EditableModel<T> Dirty(T value)
        {
            return new EditableModel<T>(value, ModelState.Modified);
        }

        public static EditableModel<T> Clean(T value)
        {
            return new EditableModel<T>(value, ModelState.Saved);
        }

        public static EditableModel<T> Delete(T value)
        {
            return new EditableModel<T>(value, ModelState.Deleted);
        }

        public static EditableModel<T> New(T value)
        {
            return new EditableModel<T>(value, ModelState.Added);
        }

        public EditableModel<T> MarkForDeletion(Action<T> action)
        {
            return Update (action, ModelState.Deleted);
        }

        public EditableModel<T> MarkDirty(Action<T> action)
        {
            return Update (action, ModelState.Modified);
        }

        public EditableModel<T> MarkClean(Action<T> action)
        {
            return Update (action, ModelState.Saved);
        }

        /// <summary>
        /// The action runs before State changes, so if it throws, the state stays as it was; this
        /// instance is mutated and returned rather than copied, so every holder of it sees the new
        /// state.
        /// </summary>
        EditableModel<T> Update(Action<T> action, ModelState state)
        {
            action.Invoke (Value);
            State = state;
            return this;
        }

        /// <summary>
        /// State priority is Deleted, then Modified, then Added, then Saved, checked on both this
        /// and the bound result; for example, this Added with an item Modified gives Dirty, and
        /// both Saved gives Clean. The result carries the item's Value, and bind always runs, even
        /// when this is already Deleted.
        /// </summary>
        public EditableModel<R> Select<R>(Func<T, EditableModel<R>> bind)
        {
            var item = bind.Invoke(Value);
            if(State == ModelState.Deleted  || item.State == ModelState.Deleted)
                return EditableModel.Delete(item.Value);
            if(State == ModelState.Modified  || item.State == ModelState.Modified)
                return EditableModel.Dirty(item.Value);
            if(State == ModelState.Added  || item.State == ModelState.Added)
                return EditableModel.New(item.Value);
            return EditableModel.Clean(item.Value);
        }
    }

    public class DevicePairList : ReactiveList<DevicePair>
    {
        readonly String _deviceType;

        public DevicePairList(IDeviceList list, String deviceType) 
        {
            // Set before any subscription because GetChildDevices reads it for every notification.
            _deviceType = deviceType;

            // Live Add notifications are merged with the one-time snapshot from GetDevicePairs, so
            // pairs reach Add from both sources.
            var filteredDeviceAddedPairs = DevicePairsFromListAction(list, DeviceListNotificationAction.Add).Merge(GetDevicePairs(list, deviceType));

            filteredDeviceAddedPairs.ObserveOn(RxApp.MainThreadScheduler).Subscribe(Add);

            // Removed pairs are rebuilt from the notification's device and its children, not
            // looked up in this list.
            DevicePairsFromListAction(list, DeviceListNotificationAction.Remove).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => Remove(x));

            // Clear notifications carry no pairs, so they are reduced to Unit and simply empty the
            // list.
            var clearList = list.Changed.Where(e => e.Action == DeviceListNotificationAction.Clear).Select(e => Unit.Default);

            clearList.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => Clear());
        }

        IObservable<DevicePair> GetDevicePairs(IDeviceList list, String deviceType)
        {
            // The query runs on the task pool, and ToList forces enumeration there rather than on
            // the UI thread; SelectMany then emits each pair on its own.
            return Observable.Start(() => list.GetDevicePairs(deviceType).ToList(), RxApp.TaskpoolScheduler)
                .SelectMany(devicePairs => devicePairs, (devicePairs, pair) => pair);
        }

        IObservable<DevicePair> DevicePairsFromListAction(IDeviceList list, DeviceListNotificationAction action)
        {
            // Each matching notification yields one pair per child device of _deviceType, so a
            // device with no matching children produces nothing.
            return list.Changed.Where(e => e.Action == action)
                .Select(e => new { notification = e, renvetecDevice = e.RenvetecDevice })
                .SelectMany(a => GetChildDevices(a.renvetecDevice), (a, device) => new DevicePair(a.renvetecDevice, device));
        }

        IEnumerable<IDevice> GetChildDevices(RenvetecDevice renvetecDevice)
        {
            return Common.GetChildDevices(renvetecDevice.Device, _deviceType);
        }
    }
}

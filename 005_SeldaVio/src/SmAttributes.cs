/*
 * Keeps one accessor per attribute name, seeded with the two default accessors and "friendlyName",
 * and answers lookups from the values those accessors cache. Callers register attributes with
 * device types, or get one created for all devices on first use by name. Values are fetched either
 * at once for one device, or for all devices on a background Job that loops over every accessor
 * and raises SmAttributesObtained when it ends without being stopped. _accessors is guarded by its
 * own lock; _job and _again are guarded by _jobLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using Renvetec.Core;
using Renvetec.Threading;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace SeldaVio
{
	/// <summary>
	/// The attributes the program keeps of the SM: always the device state, key acceptance and
	/// "friendlyName", and whatever is registered besides.
	/// </summary>
	public class SmAttributes : ISmAttributes
	{
		/// <summary>
		/// Instance is built on first use; the constructor is public as well, so a separately
		/// created object has its own accessors.
		/// </summary>
		private static readonly Lazy<SmAttributes> _instance = new Lazy<SmAttributes>(() => new SmAttributes());

		private readonly Dictionary<string, SmAttributeAccessor> _accessors = new Dictionary<string, SmAttributeAccessor>();
		private readonly object _jobLock = new object();
		/// <summary>
		/// _job is the running fetch or null; _again records a start request made during a run;
		/// both change only under _jobLock.
		/// </summary>
		private Job _job;
		private bool _again;

		public static SmAttributes Instance
		{
			get { return _instance.Value; }
		}

		public SmAttributes()
		{
			// Add takes no lock and throws on a duplicate name, which holds only while the
			// constructor runs and no other thread can reach the object.
			Add(new SmDeviceStateAccessor());
			Add(new SmRegisteredAccessor());
			RegisterAttribute("friendlyName");

			// Each subscription adds a handler and disposing it removes the handler; every raise
			// of the event yields one Unit.
			AttributesObtained = Observable.FromEventPattern(handler => SmAttributesObtained += handler,
			                                                 handler => SmAttributesObtained -= handler)
			                               .Select(pattern => Unit.Default);
		}

		public event EventHandler SmAttributesObtained;

		public IObservable<Unit> AttributesObtained { get; private set; }

		public void RegisterAttribute(string name, params string[] deviceTypes)
		{
			lock (_accessors)
			{
				SmAttributeAccessor accessor;
				// An existing accessor only widens its device types; passing no types makes it
				// cover all devices.
				if (_accessors.TryGetValue(name, out accessor))
					accessor.AddDeviceTypes(deviceTypes);
				else
					_accessors.Add(name, new SmAttributeAccessor(name, deviceTypes));
			}
		}

		public SmAttributeAccessor GetAttribute(string name)
		{
			lock (_accessors)
			{
				SmAttributeAccessor accessor;
				return _accessors.TryGetValue(name, out accessor) ? accessor : null;
			}
		}

		public bool GetSmAttribute(string name)
		{
			return GetOrRegister(name).GetAttributes();
		}

		public bool GetSmAttribute(RenvetecDevice device, string name)
		{
			return GetOrRegister(name).GetAttributes(device);
		}

		/// <summary>
		/// Fetches every registered attribute of the device now.
		/// </summary>
		public void GetSmAttributes(RenvetecDevice device)
		{
			foreach (var accessor in GetAccessors())
				TryGetAttributes(() => accessor.GetAttributes(device));
		}

		/// <summary>
		/// A call while a fetch runs makes it run once more, so attributes registered meanwhile
		/// are fetched too; SmAttributesObtained follows the last run.
		/// </summary>
		public void StartGetSmAttributes()
		{
			lock (_jobLock)
			{
				if (_job != null)
				{
					_again = true;
					return;
				}

				Job job = null;
				// job is declared before the lambda so that the thread gets its own Job and can
				// compare it with _job to learn whether it was stopped.
				job = new Job(new ThreadStart(() => GetAllAttributes(job))) { Name = "SmAttributesThread" };
				_job = job;
				job.Start();
			}
		}

		public void StopGetSmAttributes()
		{
			lock (_jobLock)
			{
				if (_job == null)
					return;

				// Clearing _job makes the running loop find _job != job after its pass and return
				// without the event, even if Cancel does not end it at once.
				_job.Cancel();
				_job = null;
				_again = false;
			}
		}

		public string GetAttributeString(string name, string udn)
		{
			var accessor = GetAttribute(name);
			var value = accessor == null ? null : accessor.GetValue(udn);
			return value == null ? null : value.ToString();
		}

		public string GetAttributeStringOrDefault(string name, string udn, string defaultValue)
		{
			var value = GetAttributeString(name, udn);
			// An empty value counts as missing, so "" also gives defaultValue.
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		public void SetAttributeValue(string name, string udn, object value)
		{
			GetOrRegister(name).SetValue(udn, value);
		}

		public string GetFriendlyName(IDevice device)
		{
			// Falls back to "SYS_UpnpFriendlyName" and then to the device's own name; that
			// attribute gives null unless it was registered elsewhere.
			var name = GetAttributeString("friendlyName", device.UDN);
			if (string.IsNullOrEmpty(name))
				name = GetAttributeString("SYS_UpnpFriendlyName", device.UDN);
			return string.IsNullOrEmpty(name) ? device.FriendlyName : name;
		}

		/// <summary>
		/// Whether the SM has accepted the device's key.
		/// </summary>
		public bool IsKeyAccepted(string udn)
		{
			// Only a stored boolean true passes; a missing value or any other type gives false.
			return true.Equals(GetAttribute(SmRegisteredAccessor.DefaultAttribute).GetValue(udn));
		}

		/// <summary>
		/// Whether the SM reports the device as synced.
		/// </summary>
		public bool IsSynced(string udn)
		{
			return DeviceState.Synced.Equals(GetAttribute(SmDeviceStateAccessor.DefaultAttribute).GetValue(udn));
		}

		private void Add(SmAttributeAccessor accessor)
		{
			_accessors.Add(accessor.Name, accessor);
		}

		private SmAttributeAccessor GetOrRegister(string name)
		{
			lock (_accessors)
			{
				SmAttributeAccessor accessor;
				if (!_accessors.TryGetValue(name, out accessor))
					_accessors.Add(name, accessor = new SmAttributeAccessor(name, null));
				return accessor;
			}
		}

		private SmAttributeAccessor[] GetAccessors()
		{
			lock (_accessors)
				return _accessors.Values.ToArray();
		}

		/// <summary>
		/// An SM that cannot be reached fails the other accessors alike; the values already held
		/// stay.
		/// </summary>
		private static void TryGetAttributes(Func<bool> getAttributes)
		{
			// ThreadInterruptedException propagates out of the fetch loop instead of being logged,
			// so an interrupt ends the run.
			try
			{
				getAttributes();
			}
			catch (Exception ex) when (!(ex is ThreadInterruptedException))
			{
				ErrorLog.WriteEntry(ex);
			}
		}

		private void GetAllAttributes(Job job)
		{
			while (true)
			{
				// The accessor list is a snapshot; attributes registered during a pass are fetched
				// on the extra pass that _again asks for.
				foreach (var accessor in GetAccessors())
					TryGetAttributes(accessor.GetAttributes);

				lock (_jobLock)
				{
					// A stopped run ends without raising SmAttributesObtained.
					if (_job != job)
						return;
					if (!_again)
					{
						_job = null;
						break;
					}
					// Two starts during one pass set _again once, so they give one more pass and
					// one event.
					_again = false;
				}
			}

			// The handler is copied first so an unsubscribe after the check cannot leave a null to
			// call; it runs on the job thread.
			var handler = SmAttributesObtained;
			if (handler != null)
				handler(this, System.EventArgs.Empty);
		}
	}
}

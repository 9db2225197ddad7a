/*
 * Reads a device-state change notification from XML into a sequence number, a list of changed
 * devices and, for each device, the services whose state changed. The outer ReadXml walks the
 * reader until it reaches the closing property element. Each nested reader takes over the reader
 * while it is on its own element and returns while the reader is on that element's end tag, so the
 * outer loop's next Read moves past it. A device's id and state therefore never mix with those of
 * its services or attribute changes. Results are read back through GetDeviceChanges, DeviceChanges
 * and SequenceNumber.
 */
using System;
using System.Collections;
using System.Xml.Schema;
using System.Xml;

using Renvetec.Core;

namespace SeldaVio.Renvetec
{
	public class DmNotificationProperty : NotificationProperty
	{
		/// <summary>
		/// This name is both the PropertyName reported for every instance and the element ReadXml
		/// stops on.
		/// </summary>
		public const string DefaultPropertyName		= "A_ARG_TYPE_CDmUpnpStateDelta";

		//--------------------------------------------------------------------------------
		//	Constructor
		//--------------------------------------------------------------------------------
		public DmNotificationProperty()
		{
		}
	
		#region NotificationProperty

		//--------------------------------------------------------------------------------
		//	PropertyName
		//--------------------------------------------------------------------------------
		public override string PropertyName
		{
			// The name is fixed to DefaultPropertyName; the protected setter discards any value
			// assigned to it.
			get { return DefaultPropertyName; }
			protected set {}
		}

		//--------------------------------------------------------------------------------
		//	PropertyValue
		//--------------------------------------------------------------------------------
		public override string PropertyValue
		{
			// The value is the sequence number in invariant-free decimal text, e.g. a
			// SequenceNumber of 5 gives "5".
			get { return SequenceNumber.ToString(); }
			protected set {}
		}

		//--------------------------------------------------------------------------------
		//	Clone
		//--------------------------------------------------------------------------------
		public override object Clone()
		{
			// MemberwiseClone copies the sequence number, but the clone would still share the
			// original's list without the next line.
			DmNotificationProperty result = (DmNotificationProperty)MemberwiseClone();
			// A new list keeps additions on either copy separate, but the DeviceChange objects in
			// it are still shared, so editing one changes it in both.
			result._devicesChanges = new ArrayList(result._devicesChanges);
			return result;
		}

		//--------------------------------------------------------------------------------
		//	XmlSchema GetSchema
		//--------------------------------------------------------------------------------
		override public System.Xml.Schema.XmlSchema GetSchema()
		{
			throw new NotImplementedException("The method or operation is not implemented.");
		}

		//--------------------------------------------------------------------------------
		//	ReadXml
		//--------------------------------------------------------------------------------
		override public void ReadXml(XmlReader reader)
		{
			// Each continue jumps to the while condition, so every case ends with reader.Read();
			// the loop also ends if the input runs out before the closing element.
			do
			{
				switch ( reader.LocalName )
				{
					case DefaultPropertyName:
					{
						// On the opening tag reading goes on; on the closing tag, or an empty
						// element with no children, the method returns with the reader left on
						// that node.
						if ( reader.NodeType != XmlNodeType.EndElement &&
							!reader.IsEmptyElement )
							continue;
						return;
					}
					case "seqNum":
					{
						// ReadString leaves the reader on </seqNum>, which the next Read passes;
						// text that does not parse falls back to the 0 passed here.
						SequenceNumber = Utilities.TryParse( reader.ReadString(), (int)0 );
						continue;
					}
					case "device":
					{
						DmNotificationProperty.DeviceChange devChange = new DmNotificationProperty.DeviceChange();
						// DeviceChange.ReadXml consumes everything up to </device>, including
						// nested id, state and service elements, so none of them reach this loop.
						devChange.ReadXml( reader );
						// Changes are appended and the list is never cleared, so reading twice
						// into one instance keeps the devices from both reads.
						_devicesChanges.Add( devChange );
						continue;
					}
				}
				// Any other element, text or end tag is skipped.
				continue;
			}
			while ( reader.Read() );
		}

		//--------------------------------------------------------------------------------
		//	WriteXml
		//--------------------------------------------------------------------------------
		override public void WriteXml(XmlWriter writer)
		{
			throw new NotImplementedException("The method or operation is not implemented.");
		}
		#endregion

		//--------------------------------------------------------------------------------
		//	GetDeviceChanges
		//--------------------------------------------------------------------------------
		public DmNotificationProperty.DeviceChange GetDeviceChanges(string udn)
		{
			// Linear search with ordinal string comparison; the first device whose Udn matches
			// wins, and null means the notification did not mention that device.
			foreach ( DmNotificationProperty.DeviceChange devChange in _devicesChanges )
			{
				if ( devChange.Udn == udn )
					return devChange;
			}
			return null;
		}

		//--------------------------------------------------------------------------------
		//	Properties

		public int SequenceNumber
		{
			get { return _seqNum; }
			set { _seqNum = value; }
		}
		/// <summary>
		/// Each call builds a new array, so changing the array does not change the stored list.
		/// </summary>
		public DmNotificationProperty.DeviceChange[] DeviceChanges
		{
			get { return (DmNotificationProperty.DeviceChange[])_devicesChanges.ToArray( typeof(DmNotificationProperty.DeviceChange) ); }
		}
		public int DeviceChangeCount
		{
			get { return _devicesChanges.Count; }
		}

		//--------------------------------------------------------------------------------
		//	Fields
		//--------------------------------------------------------------------------------
		private			int			_seqNum;

		private ArrayList _devicesChanges = new ArrayList();
	
		//--------------------------------------------------------------------------------
		//	Components
		//--------------------------------------------------------------------------------
		#region Component DeviceChange

		public class DeviceChange : System.Xml.Serialization.IXmlSerializable
		{
			//--------------------------------------------------------------------------------
			//	Constructor
			//--------------------------------------------------------------------------------
			public DeviceChange()
			{
				// A device with no id or state element keeps an empty Udn and DeviceState.None.
				Udn					= string.Empty;
				State				= DeviceState.None;
			}

			//--------------------------------------------------------------------------------
			//	XmlSchema GetSchema
			//--------------------------------------------------------------------------------
			public System.Xml.Schema.XmlSchema GetSchema()
			{
				throw new NotImplementedException("The method or operation is not implemented.");
			}

			//--------------------------------------------------------------------------------
			//	ReadXml
			//--------------------------------------------------------------------------------
			public void ReadXml(XmlReader reader)
			{
				// Same loop shape as the outer ReadXml: the reader must start on the <device> tag,
				// and the method returns on </device> or on an empty <device/>.
				do
				{
					switch ( reader.LocalName )
					{
						case "device":
						{
							if ( reader.NodeType != XmlNodeType.EndElement &&
								!reader.IsEmptyElement )
								continue;
							return;
						}
						case "id":
						{
							// ReadString leaves the reader on </id>, which the next Read passes.
							Udn = reader.ReadString();
							continue;
						}
						case "state":
						{
							// State text is parsed as a DeviceState name or value; anything that
							// does not parse becomes DeviceState.None.
							State = (DeviceState)Utilities.TryParse( reader.ReadString(), typeof(DeviceState), DeviceState.None );
							continue;
						}
						case "attrChange":
						{
							// Only the presence of attrChange is recorded; its content is read
							// past up to its end tag so nested id or state elements are not
							// mistaken for the device's own.
							HasAttributeChanges = true;
							if ( !reader.IsEmptyElement )
							{
								// The depth of the opening tag identifies the matching end tag, so
								// attrChange elements nested inside it do not end the skip early.
								int depth = reader.Depth;
								while ( reader.Read() &&
									!( reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth ) )
								{
								}
							}
							continue;
						}
						case "service":
						{
							DmNotificationProperty.ServiceChange svcChange = new DmNotificationProperty.ServiceChange();
							// ServiceChange.ReadXml consumes through </service>, so a service's
							// own id and state do not overwrite this device's Udn and State.
							svcChange.ReadXml( reader );
							// The list is created only when the first service appears, which is
							// why ServiceChanges and ServiceChangeCount check for null.
							if ( _serviceChanges == null )
								_serviceChanges = new ArrayList();
							_serviceChanges.Add( svcChange );
							continue;
						}
					}
					continue;
				}
				while ( reader.Read() );
			}

			//--------------------------------------------------------------------------------
			//	WriteXml
			//--------------------------------------------------------------------------------
			public void WriteXml(XmlWriter writer)
			{
				throw new NotImplementedException("The method or operation is not implemented.");
			}
	
			//--------------------------------------------------------------------------------
			//	Properties

			public string			Udn
			{
				get { return _udn; }
				set { _udn = value; }
			}
			public DeviceState		State
			{
				get { return _state; }
				set { _state = value; }
			}
			public bool				HasAttributeChanges
			{
				get { return _hasAttributeChanges; }
				set { _hasAttributeChanges = value; }
			}
			public DmNotificationProperty.ServiceChange[] ServiceChanges
			{
				get
				{
					if ( _serviceChanges != null )
						return (DmNotificationProperty.ServiceChange[])_serviceChanges.ToArray( typeof(DmNotificationProperty.ServiceChange) );
					// A device with no service elements yields an empty array rather than null.
					return new DmNotificationProperty.ServiceChange[0];
				}
			}
			public int ServiceChangeCount
			{
				get
				{
					if ( _serviceChanges != null )
						return _serviceChanges.Count;
					return 0;
				}
			}

			//--------------------------------------------------------------------------------
			//	Fields
			//--------------------------------------------------------------------------------
			private string			_udn;
			private DeviceState		_state;
			private bool			_hasAttributeChanges;
			private ArrayList		_serviceChanges;
		}

		#endregion

		#region Component ServiceChange

		//--------------------------------------------------------------------------------
		//	ServiceChange
		//--------------------------------------------------------------------------------
		public class ServiceChange : System.Xml.Serialization.IXmlSerializable
		{
			public ServiceChange()
			{
			}

			//--------------------------------------------------------------------------------
			//	GetSchema
			//--------------------------------------------------------------------------------
			public System.Xml.Schema.XmlSchema GetSchema()
			{
				throw new NotImplementedException("The method or operation is not implemented.");
			}

			//--------------------------------------------------------------------------------
			//	ReadXml
			//--------------------------------------------------------------------------------
			public void ReadXml(XmlReader reader)
			{
				// Must start on the <service> tag; returns on </service> or an empty <service/>,
				// leaving the reader there for DeviceChange's loop to step past.
				do
				{
					switch ( reader.LocalName )
					{
						case "service":
						{
							if ( reader.NodeType != XmlNodeType.EndElement &&
								!reader.IsEmptyElement )
								continue;
							return;
						}
						case "id":
						{
							ServiceId = reader.ReadString();
							continue;
						}
						case "state":
						{
							// Unparseable state text becomes DeviceState.None, the same fallback
							// DeviceChange uses.
							State = (DeviceState)Utilities.TryParse( reader.ReadString(), typeof(DeviceState), DeviceState.None );
							continue;
						}
					}
					continue;
				}
				while ( reader.Read() );
			}

			//--------------------------------------------------------------------------------
			//	WriteXml
			//--------------------------------------------------------------------------------
			public void WriteXml(XmlWriter writer)
			{
				throw new NotImplementedException("The method or operation is not implemented.");
			}

			//--------------------------------------------------------------------------------
			//	Properties

			public string				ServiceId
			{
				get { return _serviceId; }
				set { _serviceId = value; }
			}

			public DeviceState			State					// state
			{
				get { return _state; }
				set { _state = value; }
			}

			//--------------------------------------------------------------------------------
			//	Fields
			//--------------------------------------------------------------------------------
			private string				_serviceId				= string.Empty;
			private DeviceState			_state					= DeviceState.None;
		}

		#endregion
	}
}

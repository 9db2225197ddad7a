/*
 * Keeps installed licenses as system-configuration values, one per key starting with KeyPrefix,
 * each value a comma-separated list of algorithm name, algorithm id, UDN and serial number.
 * GetInstalledLicenses loads and parses every such key, Save writes SysCfgValue back under
 * SysCfgName, and Delete blanks the value, which the loader then skips.
 */
using System;
using System.Collections;

using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	public class InstalledLicense : ICloneable
	{
		public const string NextIdKey		= "SYS_CFG__NextInstLicID";
		public const string KeyPrefix		= "SYS_CFG__InstLic";

		//--------------------------------------------------------------------------------
		//	Static Methods
		//--------------------------------------------------------------------------------
		public static int GetNextInstalledLicenceId( IDevice sm )
		{
			// A missing key reads as "1", so a device with no stored counter yields 1; a stored
			// value that does not parse yields 0. The counter is only read here, not advanced.
			int result = 0;
			if ( Utilities.TryParse( SysCfg.GetValueOrDefault( sm, NextIdKey, "1" ), ref result ) )
				return result;
			return 0;
		}
		public static ArrayList GetInstalledLicenses( IDevice sm )
		{
			// Keys are matched by the KeyPrefix + ".*" pattern.
			SysCfgResults values = SysCfg.GetValuesByName( sm, true, false, KeyPrefix + ".*" );
			ArrayList result = new ArrayList( values.Count );

			InstalledLicense license;
			foreach( DictionaryEntry entry in values )
			{
				// Empty values are skipped because Delete clears a license by storing an empty
				// string.
				if ( string.IsNullOrEmpty((string)entry.Value) )
					continue;
				license = new InstalledLicense( (string)entry.Key );
				// Values with fewer than four fields are left out of the result.
				if ( license.Parse( (string)entry.Value ) )
					result.Add( license );
			}
			return result;
		}

		//--------------------------------------------------------------------------------
		//	Constructor
		//--------------------------------------------------------------------------------
		public InstalledLicense()
			: this( string.Empty )
		{
		}
		public InstalledLicense( string name )
			: this( name, string.Empty )
		{
		}
		public InstalledLicense( string name, string value )
		{
			SysCfgName			= name;
			// The result of Parse is not checked, so an unparseable value leaves every field
			// empty.
			if( !string.IsNullOrEmpty( value ) )
			{
				Parse( value );
			}
		}

		#region ICloneable Members

		public object Clone()
		{
			// A shallow copy is enough because the only fields are strings, which are immutable.
			object result = MemberwiseClone();
			return result;
		}

		#endregion

		//--------------------------------------------------------------------------------
		//	Serialization

		public void Save( IDevice sm )
		{
			SysCfg.SetValue( sm, SysCfgName, SysCfgValue );
		}
		public void Delete( IDevice sm )
		{
			// The key itself remains with an empty value; GetInstalledLicenses skips such entries.
			SysCfg.SetValue( sm, SysCfgName, string.Empty );
		}

		public virtual bool Parse( string text )
		{
			// For "a,b,c,d" this gives algorithm name a, id b, UDN c, serial d; fields past the
			// fourth are ignored.
			string[] tokens = text.Split( new char[]{','} );
			if ( tokens.Length >= 4 )
			{
				AlgorithmName	= tokens[ 0 ];
				AlgorithmId		= tokens[ 1 ];
				Udn				= tokens[ 2 ];
				SerialNumber	= tokens[ 3 ];
				return true;
			}
			return false;
		}


		//--------------------------------------------------------------------------------
		//	Properties

		public string	SysCfgName
		{
			get { return _sysCfgName; }
			set { _sysCfgName = value; }
		}
		public string	SysCfgValue
		{
			// Joins the four fields with commas in the order Parse reads them, so Save followed by
			// GetInstalledLicenses reads back the same fields.
			get { return Utilities.Join( ",", string.Empty, AlgorithmName, AlgorithmId, Udn, SerialNumber ); }
		}

		public string	AlgorithmName
		{
			get { return _algName; }
			set { _algName = value; }
		}
		public string	AlgorithmId
		{
			get { return _algId; }
			set { _algId = value; }
		}

		public string	Udn
		{
			get { return _udn; }
			set { _udn = value; }
		}
		public string	SerialNumber
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}

		//--------------------------------------------------------------------------------
		//	Fields
		//--------------------------------------------------------------------------------

		private string						_algId					= string.Empty;
		private string						_algName				= string.Empty;
		private string						_serialNumber			= string.Empty;
		private string						_sysCfgName				= string.Empty;
		private string						_udn					= string.Empty;
	}
}

// Device stand-in for the test LAN: the devices' databases, in the PostgreSQL server that
// stubs/sshd runs on the address of an sm, nvr, nsm or nsd. The SM's DeviceManager holds the
// tables and columns the program's SQL reads or writes: the registry's devices and their
// attributes (kept in step with the registry), the site's users, roles and permissions and the
// users' passwords; its systemlog holds the log's entries. A recorder's database (nsd) holds the
// streams it records and, for each recording it reports, a file and a clip entry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Npgsql;

namespace Devices
{
	public static class Database
	{
		// The tables and columns the program's SQL reads or writes, and the indexes and constraints
		// under the names the SM's database check looks for, each on the table and columns its name
		// points at.
		private const string DeviceManagerSchema = @"
create table upnpstate (dbid integer constraint upnpstatepk primary key);
create table sysuser (dbid integer constraint sysuserpk primary key, name text not null);
create table userloginid (loginid text constraint userloginidpk primary key);
create table userattribute (dbid integer constraint userattributepk primary key, userdbid integer references sysuser);
create index uauserdbidsk on userattribute (userdbid);
create table role (dbid integer constraint rolepk primary key, name text not null);
create table roleattribute (dbid integer constraint roleattributepk primary key, roledbid integer references role);
create index raroledbidsk on roleattribute (roledbid);
create table roletouser (roledbid integer references role, userdbid integer references sysuser, constraint roletouserpk primary key (roledbid, userdbid));
create table permtokenset (dbid integer constraint permtokensetpk primary key, name text not null);
create table permtoken (dbid integer constraint permtokenpk primary key, value text);
create index permtokenvaluesk on permtoken (value);
create table permtokensettotoken (tokensetdbid integer references permtokenset, tokendbid integer references permtoken);
create index ptstttokensetdbidsk on permtokensettotoken (tokensetdbid);
create index ptstttokendbidsk on permtokensettotoken (tokendbid);
create table permission (roledbid integer references role, tokensetdbid integer references permtokenset, attrexpr text not null, dbid serial constraint permissionpk primary key);
create index permroleandtokensetsk on permission (roledbid, tokensetdbid);
create table userpswdtype (type integer constraint userpswdtypepk primary key);
create table userpswd (userdbid integer references sysuser, type integer references userpswdtype, data text not null, constraint userpswdpk primary key (userdbid, type));
create table device (dbid integer primary key, upnpudn text not null, parentdbid integer, rootdbid integer, upnpstate integer references upnpstate, key text, expiretime timestamp);
create index deviceupnpudnsk on device (upnpudn);
create index deviceparentdbidsk on device (parentdbid);
create index devicerootdbidsk on device (rootdbid);
create index deviceupnpstatesk on device (upnpstate);
create index devicekeysk on device (key);
create index deviceexpiretimesk on device (expiretime);
create table deviceattribute (devicedbid integer references device on delete cascade, name text not null, value text not null, constraint deviceattributepk primary key (devicedbid, name));
create index deviceattributedevicedbidsk on deviceattribute (devicedbid);
create index deviceattributenamesk on deviceattribute (name);
create table deviceattributeconstraint (psetdbid integer references permtokenset constraint deviceattributeconstraintpk primary key);
create table exceptionstateconstraint (psetdbid integer references permtokenset constraint exceptionstateconstraintpk primary key);
create table permdvctokensloaded (devicedbid integer constraint permdvctokensloadedpk primary key);
create table roledeviceattribute (roledbid integer references role, devicedbid integer references device, constraint roledeviceattributepk primary key (roledbid, devicedbid));
create table service (dbid integer constraint servicepk primary key, id text, parentdbid integer references device, rootdbid integer references device, upnpstate integer references upnpstate, expiretime timestamp);
create index serviceidsk on service (id);
create index serviceparentdbidsk on service (parentdbid);
create index servicerootdbidsk on service (rootdbid);
create index serviceexpiretimesk on service (expiretime);
create table serviceattribute (dbid integer constraint serviceattributepk primary key, servicedbid integer references service, name text);
create index serviceattributeservicedbidsk on serviceattribute (servicedbid);
create index serviceattributenamesk on serviceattribute (name);
create table upnpstatedeltaseqnum (seqnum integer constraint upnpstatedeltaseqnumpk primary key, deltatime timestamp);
create index upnpstatedeltaseqnumsk on upnpstatedeltaseqnum (deltatime);
create table upnpstatedeltadvc (seqnum integer references upnpstatedeltaseqnum, devicedbid integer, constraint upnpstatedeltadvcpk primary key (seqnum, devicedbid));
create index upnpstatedeltadvcsk on upnpstatedeltadvc (devicedbid);
create table dmcfgvalue (name text constraint dmcfgvaluepk primary key);
create table syscfgvalue (name text constraint syscfgvaluepk primary key);";

		// The SM's system log: its entries' times, which the logger check counts.
		private const string SystemLogSchema = "create table logentry (datetime timestamp not null);";

		// A recorder's database (nsd): the recorded streams (device), the recordings as files and
		// as clips, times in milliseconds since the epoch, and the indexes and constraints under the
		// names the recorder's database check looks for.
		private const string RecorderSchema = @"
create table device (oid integer primary key, uri text unique);
create table volume (oid integer primary key, name text unique);
create table file (oid integer primary key, device_fk integer references device, volume_fk integer references volume, starttime bigint not null, endtime bigint not null, locked boolean not null, mimetype text not null);
create index file_idx on file (device_fk, starttime);
create table clip (oid integer, device_fk integer, starttime bigint not null, endtime bigint not null, locked boolean not null, mimetype text not null);
create table mark (device_fk integer references device, file_fk integer references file);
create table schedulemain (entrynumber integer primary key);
create table scheduleevent (entrynumber integer references schedulemain);
create table scheduleproperty (entrynumber integer references schedulemain);
create table schedulevideooutput (entrynumber integer references schedulemain);
create table daysofmonth (entrynumber integer references schedulemain);
create table months (entrynumber integer references schedulemain);
create table daysofweek (entrynumber integer references schedulemain);";

		// The permission token sets of the SM, by their IDs.
		private static readonly string[] TokenSets = { "MonitorLiveVideo", "MonitorLiveAudio", "ConfigCamera", "PTZ", "SearchPlayback" };

		private static string[] Names(Unit unit)
		{
			switch (unit.Kind)
			{
				case "sm": return new[] { "DeviceManager", "systemlog" };
				case "nvr":
				case "nsm":
				case "nsd": return new[] { "nsd" };
				default: return new string[0];
			}
		}

		private static NpgsqlConnection Open(Unit unit, string database)
		{
			var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
			{
				Host = unit.Address, Username = "dranetia", Database = database, Timeout = 5, Pooling = false
			}.ConnectionString);
			connection.Open();
			return connection;
		}

		private static void Execute(NpgsqlConnection connection, string sql, params object[] values)
		{
			using (var command = new NpgsqlCommand(sql, connection))
			{
				for (var i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("p" + i, values[i]);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Creates and fills the database of each unit that has one, on the unit's own server;
		/// a unit whose server does not answer goes without.
		/// </summary>
		public static void Create(Site site)
		{
			foreach (var unit in site.Units)
				foreach (var name in Names(unit))
					try
					{
						using (var server = Open(unit, "postgres"))
						{
							Execute(server, "drop database if exists \"" + name + "\"");
							Execute(server, "create database \"" + name + "\"");
						}
						using (var connection = Open(unit, name))
							if (name == "DeviceManager")
								FillDeviceManager(unit, connection);
							else if (name == "systemlog")
								Execute(connection, SystemLogSchema);
							else
								FillRecorder(unit, connection);
						Program.Log(unit, "database " + name + " filled");
					}
					catch (Exception ex) when (ex is NpgsqlException || ex is TimeoutException)
					{
						Program.Log(unit, "no database " + name + ": " + ex.Message);
					}
		}

		/// <summary>
		/// A device row per recorded stream, and for each recording the unit reports a file and a
		/// clip entry that agree.
		/// </summary>
		private static void FillRecorder(Unit unit, NpgsqlConnection connection)
		{
			Execute(connection, RecorderSchema);
			var clips = Recordings.Clips(unit);
			var sources = clips.Select(c => c.SourceId).Distinct().ToArray();
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			Execute(connection, "insert into volume values (1, '/data1')");
			Execute(connection, "insert into device select i, (@p0::text[])[i] from generate_subscripts(@p0::text[], 1) i", (object)sources);
			Execute(connection, "insert into file select row_number() over (), d, 1, s, e, false, 'video/h264' from unnest(@p0::integer[], @p1::bigint[], @p2::bigint[]) t(d, s, e)",
				clips.Select(c => Array.IndexOf(sources, c.SourceId) + 1).ToArray(), clips.Select(c => (long)(c.Start - epoch).TotalMilliseconds).ToArray(),
				clips.Select(c => (long)(c.End - epoch).TotalMilliseconds).ToArray());
			Execute(connection, "insert into clip select oid, device_fk, starttime, endtime, locked, mimetype from file");
		}

		/// <summary>
		/// The site's roles (role: name, permissions = token set IDs, group or location the role is
		/// kept to) and users (user: name, roles); the first role is the SM's administrators' (dbid
		/// 1), which every token set is open to.
		/// </summary>
		private static void FillDeviceManager(Unit unit, NpgsqlConnection connection)
		{
			Execute(connection, DeviceManagerSchema);
			Execute(connection, "insert into userpswdtype values (1), (2)");
			Execute(connection, "insert into permtokenset select i, (@p0::text[])[i] from generate_subscripts(@p0::text[], 1) i", (object)TokenSets);
			var roles = unit.Site.Element.Elements("role").ToList();
			for (var i = 0; i < roles.Count; i++)
			{
				Execute(connection, "insert into role values (@p0, @p1)", i + 1, (string)roles[i].Attribute("name"));
				var term = roles[i].Attribute("group") != null ? "SYS_PERM_Group" : roles[i].Attribute("location") != null ? "SYS_PERM_Location" : null;
				var attrexpr = term == null ? string.Empty : new XElement("attrexpr",
					new XElement("terms", new XElement("tpTerm", new XElement("name", term), new XElement("value", (string)roles[i].Attribute(term == "SYS_PERM_Group" ? "group" : "location")))),
					new XElement("ops", new XElement("op", new XElement("type", 1), new XElement("terms", new XElement("term", 1))))).ToString(SaveOptions.DisableFormatting);
				foreach (var tokenSet in ((string)roles[i].Attribute("permissions") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					Execute(connection, "insert into permission values (@p0, @p1, @p2)", i + 1, Array.IndexOf(TokenSets, tokenSet) + 1, attrexpr);
			}
			var users = unit.Site.Element.Elements("user").ToList();
			for (var i = 0; i < users.Count; i++)
			{
				Execute(connection, "insert into sysuser values (@p0, @p1)", i + 1, (string)users[i].Attribute("name"));
				Execute(connection, "insert into userpswd values (@p0, 1, md5(@p1)), (@p0, 2, md5(@p1 || '2'))", i + 1, (string)users[i].Attribute("name"));
				foreach (var role in ((string)users[i].Attribute("roles") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					Execute(connection, "insert into roletouser values (@p0, @p1)", roles.FindIndex(r => (string)r.Attribute("name") == role) + 1, i + 1);
			}
			Store(unit, connection);
		}

		/// <summary>
		/// Writes the SM's registry to its database: one device row per entry with its attributes.
		/// Called with the SM's lock held, after each change.
		/// </summary>
		public static void Store(Unit sm)
		{
			try
			{
				using (var connection = Open(sm, "DeviceManager"))
					Store(sm, connection);
			}
			catch (Exception ex) when (ex is NpgsqlException || ex is TimeoutException)
			{
				Program.Log(sm, "registry not stored in the database: " + ex.Message);
			}
		}

		private static void Store(Unit sm, NpgsqlConnection connection)
		{
			var entries = sm.Sm.Entries;
			var attributes = entries.SelectMany((e, i) => e.Attrs.Select(a => new { Id = i + 1, a.Key, a.Value })).ToList();
			using (var transaction = connection.BeginTransaction())
			{
				Execute(connection, "delete from deviceattribute; delete from device");
				Execute(connection, "insert into device select * from unnest(@p0::integer[], @p1::text[])",
					Enumerable.Range(1, entries.Count).ToArray(), entries.Select(e => e.Udn).ToArray());
				Execute(connection, "insert into deviceattribute select * from unnest(@p0::integer[], @p1::text[], @p2::text[])",
					attributes.Select(a => a.Id).ToArray(), attributes.Select(a => a.Key).ToArray(), attributes.Select(a => a.Value).ToArray());
				transaction.Commit();
			}
		}
	}
}

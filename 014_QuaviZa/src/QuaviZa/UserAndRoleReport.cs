/*
 * Builds a two-page report from two queries run through QuerySm. The user-roles page is merged so
 * each username appears once, with its roles joined by commas. The role-permissions page has
 * token-set names translated through TokenSets and titleized, and its attrexpr column reduced to
 * Yes/No. Each query helper throws ArgumentException when the expected columns are absent.
 */
using Renvetec.Core;
using Renvetec.Reporting;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using SeldaVio.Reporting;

namespace QuaviZa
{
	[Renvetec.Core.UsedImplicitly]
	internal class UserAndRoleReport : SystemManagerReportBase
	{
		/// <summary>
		/// The token XML is loaded once per report instance and reused for every permission row.
		/// </summary>
		private TokenSets _tokens;
		public UserAndRoleReport(IUpdateAgent updateAgent, ISystemManagerDeviceList deviceList)
			: base(updateAgent, deviceList)
		{
			_tokens = new TokenSets();
		}

		public override Report Generate(SeldaVio.IDeviceList list)
		{
			var report = new Report {Name = Name};

			// Get the user roles report
			var userRoles = GetUserRoles();
			// For example, rows (alice, Admin) and (alice, Viewer) become one row: alice, "Admin,
			// Viewer".
			userRoles = CleanupUserRoles(userRoles);
			report.Pages.Add(userRoles);

			// Get the role permissions report
			var rolePermissions = GetRolePermissions();
			// The column header is renamed; the row values below are then replaced.
			rolePermissions.Header["attrexpr"].Text = "Included/Excluded Items";
			// A null or empty attrexpr becomes "No"; any other value becomes "Yes".
			foreach (var row in rolePermissions.Rows)
			{
				// Set the attrexpr to be a type of yes/no, instead of text.
				row["attrexpr"].Text = string.IsNullOrEmpty((string)row["attrexpr"]) ? "No" : "Yes";
			}
			report.Pages.Add(rolePermissions);

			return report;
		}

		private static ReportPage CleanupUserRoles(ReportPage userRoles)
		{
			// Create a new report page
			var output = new ReportPage("username")
			{
				Title = "User Roles",
				Header = userRoles.Header,
				Footer = userRoles.Footer
			};

			// The page is built on the "username" column, and rows are then found by username to
			// merge repeats.
			foreach (var row in userRoles.Rows)
			{
				var username = row["username"].Text;
				var role = row["role"].Text;

				// See `username` is already present
				if(output.Rows.Contains(username))
				{
					// Update username cell to include new role
					var rolesCell = output.Rows[username]["role"];
					// The query orders rows by user and then role, so the merged roles come out in
					// alphabetical order.
					rolesCell.Text = rolesCell.Text + ", " + role;
				}
				else
				{
					// First instance of username add as normal
					var newrow =
						new ReportPageRow {Columns = new ReportPageCellCollection {{"username", username}, {"role", role}}};
					output.Rows.Add(newrow);
				}
			}

			return output;
		}

		protected ReportPage GetUserRoles()
		{
			var results = QuerySm("User Roles",
				"select\tc.name as Username, a.name as Role\r\n                    from\trole a \r\n                    inner join roletouser b on a.dbid = b.roledbid \r\n                    inner join sysuser c on b.userdbid = c.dbid\r\n                    order by c.name, a.name;",
				"username|role");
			// Missing header columns mean the query result has an unexpected shape, which is
			// reported as an ArgumentException.
			if (results.Header != null && results.Header["username"] != null && results.Header["role"] != null)
			{
				results.Title = "User Roles";
				return results;
			}
			throw new System.ArgumentException("Unexpected or invalid data returned.");
		}

		protected ReportPage GetRolePermissions()
		{
			// The left join matches the role with dbid 1 to every token set, and rows named
			// '_SearchPlayback' are filtered out.
			var results = QuerySm("Role Permissions",
				"select\tdistinct a.name as Role, d.name as Permissions, c.attrexpr\r\n                    from\t    role a \r\n                    inner join  permission c on a.dbid = c.roledbid \r\n                    left join   permtokenset d on c.tokensetdbid = d.dbid or a.dbid = 1\r\n                    where d.name <> '_SearchPlayback'\r\n                    order by a.name, d.name;",
				"role|permissions");
			if(results.Header != null && results.Header["role"] != null && results.Header["permissions"] != null)
			{
				foreach (var row in results.Rows)
				{
					// Unknown tokens come back from GetName unchanged and are still titleized.
					row["permissions"].Text = Inflector.Titleize(_tokens.GetName(row["permissions"].Text));
				}
				return results;
			}
			throw new System.ArgumentException("Unexpected or invalid data returned.");
		}
	}
}

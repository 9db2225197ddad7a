using System.Linq;
using Renvetec.Reporting;
using SeldaVio;
using UtilitiesBase.Reporting;
using Xunit;

namespace QuaviZa.Tests
{
	/// <summary>
	/// The reports that read the SM's database, generated as the Reporting tab does, from the
	/// stand-in SM's PostgreSQL (the site's users and roles, the registry's attributes).
	/// </summary>
	[Collection("Program")]
	public class DatabaseReportTests
	{
		private readonly ActionRun _run;

		public DatabaseReportTests(ProgramFixture program)
		{
			_run = new ActionRun(program);
		}

		private Report Generate(string name)
		{
			return _run.Program.Bootstrapper.Kernel.GetAll<IReportGenerator>().Single(g => g.Name == name).Generate(_run.DeviceList);
		}

		[Fact]
		public void UserAndRoleReportListsTheSmUsersRolesAndPermissions()
		{
			var report = Generate("User and Role Report");

			Assert.Equal(new[] { "admin: Administrators", "guard: Guards" }, report.Pages.First().Rows.Select(r => r["username"].Text + ": " + r["role"].Text));
			var permissions = report.Pages.Last().Rows.Select(r => r["role"] + "|" + r["permissions"] + "|" + r["attrexpr"]).ToArray();
			// The administrators' role (dbid 1) is open to every token set.
			Assert.Equal(5, permissions.Count(p => p.StartsWith("Administrators|") && p.EndsWith("|No")));
			Assert.Contains("Guards|Monitor Live Video|Yes", permissions);
		}

		[Fact]
		public void CameraAndRolesReportFollowsTheGroupsSetOnTheSm()
		{
			// Parking joins the entrances, Back Door leaves them: the guards' role follows.
			SystemManager.SetDeviceAttributeValue("uuid:t-cam21-camera", "SYS_PERM_Group", "Entrances", true);
			SystemManager.SetDeviceAttributeValue("uuid:t-cam22-camera", "SYS_PERM_Group", "Outside", true);
			try
			{
				var live = Generate("Camera and Roles Report").Pages.First();

				Assert.Equal("Monitor Live Video", live.Title);
				Assert.Equal("Administrators, Guards", live.Rows["uuid:t-cam21-camera"]["Roles"].Text);
				Assert.Equal("Administrators", live.Rows["uuid:t-cam22-camera"]["Roles"].Text);
			}
			finally
			{
				SystemManager.SetDeviceAttributeValue("uuid:t-cam21-camera", "SYS_PERM_Group", "Outside", true);
				SystemManager.SetDeviceAttributeValue("uuid:t-cam22-camera", "SYS_PERM_Group", "Entrances", true);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using global::RALSAVEL.Licensing;
using rentelin.easyjob.Customizing.RALSAVEL.Center;
using Xunit;

// The Center's database jobs, through its own calls against the SQL Server stand-in.
public class DatabaseTests
{
    public DatabaseTests()
    {
        Host.Ensure();
    }

    private static object Sql(string sql, params object[] parameters)
    {
        using (var conn = new SqlConnection(SqlStandIn.ConnectionString))
        using (var cmd = new SqlCommand(sql, conn))
        {
            conn.Open();
            for (int i = 0; i < parameters.Length; i += 2) cmd.Parameters.AddWithValue((string) parameters[i], parameters[i + 1]);
            return cmd.ExecuteScalar();
        }
    }

    [Fact]
    public void Check_records_a_problem_once_and_counts_grace_from_its_first_sighting()
    {
        // No key can be made for the built-in public key: an unreadable one is the problem.
        RalsavelLicense.SaveKey("RALSAVEL1.not-a-key", "test");
        // Peek reports the problem but writes no state row, which the null read on the next line
        // confirms.
        Assert.Equal(LicenseProblem.BadFormat, RalsavelLicense.Peek("StateProbe").Problem);
        Assert.Null(Sql("SELECT Problem FROM dbo.cuspemuLicenseState WHERE PluginId = @P", "@P", "StateProbe"));

        // Only Check records the problem and its first sighting. With FirstSeen set to today, the
        // whole grace period is left.
        var first = RalsavelLicense.Check("StateProbe");
        Assert.Equal(LicenseStatus.Warning, first.Status);
        Assert.Equal(RalsavelLicense.NoLicenseGraceDays, first.DaysLeft);
        Assert.Equal("BadFormat", Sql("SELECT Problem FROM dbo.cuspemuLicenseState WHERE PluginId = @P", "@P", "StateProbe"));
        // Check caches its result per plugin, which is why ClearCache runs below after each change
        // to FirstSeen. Without it, the cached result from before the change would be returned.
        Assert.Same(first, RalsavelLicense.Check("StateProbe"));

        // Seen three days ago: three days of grace used; eight days ago: switched off.
        Sql("UPDATE dbo.cuspemuLicenseState SET FirstSeen = @D WHERE PluginId = @P", "@D", DateTime.Today.AddDays(-3), "@P", "StateProbe");
        RalsavelLicense.ClearCache();
        // FirstSeen three days back leaves NoLicenseGraceDays - 3 days of grace.
        Assert.Equal(RalsavelLicense.NoLicenseGraceDays - 3, RalsavelLicense.Check("StateProbe").DaysLeft);
        Sql("UPDATE dbo.cuspemuLicenseState SET FirstSeen = @D WHERE PluginId = @P", "@D", DateTime.Today.AddDays(-8), "@P", "StateProbe");
        RalsavelLicense.ClearCache();
        // FirstSeen eight days back gives Disabled rather than Warning.
        Assert.Equal(LicenseStatus.Disabled, RalsavelLicense.Check("StateProbe").Status);
    }

    [Fact]
    public void The_daily_check_is_claimed_once()
    {
        // The claim makes its row; an attempt 21 hours ago is old enough for the next one.
        RalsavelLicense.ClaimDailyCheck();
        Sql("UPDATE dbo.cuspemuLicenseCheck SET LastAttempt = @D WHERE IdCheck = 1", "@D", DateTime.Now.AddHours(-21));
        Assert.True(RalsavelLicense.ClaimDailyCheck());
        // The claim that just succeeded leaves the row recent, so an immediate second claim is
        // refused.
        Assert.False(RalsavelLicense.ClaimDailyCheck());
    }

    [Fact]
    public void WhatsNew_shows_a_version_bump_with_notes_until_it_is_seen()
    {
        using (var conn = new SqlConnection(SqlStandIn.ConnectionString))
        {
            conn.Open();
            var installed = new List<InstalledPlugin> { new InstalledPlugin { Id = "NotesProbe", DisplayName = "Notes probe", Version = "1.0.0.0" } };
            // The first sighting is recorded, not shown.
            Assert.Empty(WhatsNew.Unseen(conn, 7, installed));

            Sql("INSERT INTO dbo.cuspemuPluginNotes (PluginId, Version, Notes) VALUES (@P, @V, @N)",
                "@P", "NotesProbe", "@V", "1.1.0.0", "@N", "## Fixes\n- a fix");
            installed[0].Version = "1.1.0.0";
            var unseen = WhatsNew.Unseen(conn, 7, installed);
            Assert.Equal("## Fixes\n- a fix", Assert.Single(unseen).Notes);

            // After MarkSeen the same installed list yields nothing.
            WhatsNew.MarkSeen(conn, 7, unseen);
            Assert.Empty(WhatsNew.Unseen(conn, 7, installed));
        }
    }

    [Fact]
    public void The_updates_view_reads_an_older_release_table()
    {
        // An Updater that predates the Kind and RestartWebApi columns.
        Sql("IF OBJECT_ID(N'dbo.cuspemuRelease', N'U') IS NULL "
            + "CREATE TABLE dbo.cuspemuRelease (PluginId nvarchar(100) NOT NULL, Version nvarchar(40) NOT NULL, ReleaseId nvarchar(100) NULL, Notes nvarchar(max) NULL)");
        // Rows from earlier runs are cleared, so the two rows below are the only releases.
        Sql("DELETE FROM dbo.cuspemuRelease");
        Sql("INSERT INTO dbo.cuspemuRelease (PluginId, Version, ReleaseId, Notes) VALUES (@P, @V, @R, @N)", "@P", "Workspace", "@V", "2.4.0.0", "@R", "r-24", "@N", "New");
        Sql("INSERT INTO dbo.cuspemuRelease (PluginId, Version, ReleaseId, Notes) VALUES (@P, @V, @R, @N)", "@P", "Receipt", "@V", "1.0.0.0", "@R", "r-10", "@N", "");

        var installed = new List<InstalledPlugin> { new InstalledPlugin { Id = "Workspace", DisplayName = "Workspace", Group = "Other", Version = "2.3.1.0" } };
        var state = UpdatesModule.State(installed);
        var rows = (List<object>) state["plugins"];
        // One row is returned for each release. Receipt has a release but no installed plugin, so
        // it still gets a row, marked notInstalled.
        Assert.Equal(2, rows.Count);
        var workspace = (Dictionary<string, object>) rows[0];
        Assert.Equal("2.4.0.0", workspace["latest"]);
        Assert.Equal(true, workspace["hasUpdate"]);
        // The table has no RestartWebApi column, so the row carries no restartWebApi key at all.
        Assert.False(workspace.ContainsKey("restartWebApi"));
        var receipt = (Dictionary<string, object>) rows[1];
        Assert.Equal("Receipt", receipt["id"]);
        Assert.Equal(true, receipt["notInstalled"]);
        Assert.Equal(false, state["updaterRunning"]);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace BusinessService.Tests
{
    // The service's own timers: the purge a minute after start, the station history after ten
    // minutes and the notification mail when a station goes OFF after five idle minutes.
    public class PurgeTests
    {
        [Fact]
        public void RowsDeletedOverTenDaysAgoArePurged()
        {
            // The tests' in-process TransactionManagers purge too: the service's own pass is the one
            // in its event log.
            DateTime deadline = Service.started.AddSeconds(150);
            while (!(Service.query("SELECT cleanup FROM changelists WHERE business_id=@b AND changelist_id=1", "b", Service.BUSINESS)[0] == "True" &&
                serviceLog().Contains("Postgres cleanupThread start")) && DateTime.Now < deadline)
                Thread.Sleep(5000);
            Assert.Contains("Postgres cleanupThread start", serviceLog());
            Assert.DoesNotContain("cleanupThread fail", serviceLog());
            Assert.Equal(new List<string> { "True", "False" }, Service.query("SELECT cleanup FROM changelists WHERE business_id=@b ORDER BY changelist_id", "b", Service.BUSINESS));
            Assert.Equal(new List<string> { "1", "3" }, Service.query("SELECT resource_id FROM resources WHERE business_id=@b ORDER BY resource_id", "b", Service.BUSINESS));
            // the deleted campaign's timeline, channel and channel player go with it
            Assert.Empty(Service.query("SELECT 'timeline' FROM campaign_timelines WHERE business_id=@b UNION ALL SELECT 'channel' FROM campaign_timeline_chanels WHERE business_id=@b " +
                "UNION ALL SELECT 'player' FROM campaign_timeline_chanel_players WHERE business_id=@b", "b", Service.BUSINESS));
        }

        private static string serviceLog()
        {
            StringBuilder log = new StringBuilder();
            foreach (string file in Directory.GetFiles(Path.Combine(Service.ROOT, "run/eventlog"), "*.log", SearchOption.AllDirectories))
            {
                if (File.GetLastWriteTime(file) >= Service.started)
                    log.Append(File.ReadAllText(file));
            }
            return log.ToString();
        }
    }

    public class StationHistoryTests
    {
        [Fact]
        public void ActiveStationsAreCountedPerBusinessAndDay()
        {
            DateTime deadline = Service.started.AddSeconds(660);
            while (DateTime.Now < deadline)
            {
                Service.soap("StationService.asmx", "updatePlayerStatus", "i_businessId", 1002, "i_branchStationId", 1, "i_status", "playing",
                    "i_totalMemory", 100, "i_wd", "1", "i_runningTime", 5, "i_os", "linux", "i_cachingStatus", "done");
                Thread.Sleep(30000);
            }
            Assert.Equal(new List<string> { "1" }, Service.query("SELECT legacy FROM stations_legacy_history WHERE business_id=1002 AND date=CURRENT_DATE"));
        }
    }

    public class NotificationTests
    {
        [Fact]
        public void StationGoingOffSendsOneMail()
        {
            DateTime deadline = Service.started.AddSeconds(420);
            while (notifications().Count == 0 && DateTime.Now < deadline)
                Thread.Sleep(10000);
            List<string> mails = notifications();
            Assert.Single(mails);
            Assert.Contains("3. Silent : OFF", mails[0]);
        }

        // the mail sink's notification mails to the test business's address, other businesses' left out
        private static List<string> notifications()
        {
            List<string> mails = new List<string>();
            foreach (string mail in File.ReadAllText(Path.Combine(Service.ROOT, "run/mail.log")).Split(new[] { "MESSAGE FOLLOWS" }, StringSplitOptions.None))
                if (mail.Contains("Subject: Stations notification") && mail.Contains("To: owner@business.example"))
                    mails.Add(mail);
            return mails;
        }
    }
}

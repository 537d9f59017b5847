using System;
using System.IO;
using System.Linq;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav_tests
{
    public class calendar_tests
    {
        internal static string ics(string uid, string summary)
        {
            return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:" + uid +
                "\r\nDTSTAMP:20261201T080000Z\r\nDTSTART:20261220T090000Z\r\nDTEND:20261220T100000Z\r\nSUMMARY:" + summary +
                "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        }

        static outlook synced(radicale server, params string[] subjects)
        {
            var o = new outlook();
            foreach (string s in subjects)
            {
                o.add("Calendar", Outlook.OlItemType.olAppointmentItem, i =>
                {
                    i.Subject = s;
                    i.Start = new DateTime(2026, 12, 21, 10, 0, 0);
                    i.End = new DateTime(2026, 12, 21, 11, 0, 0);
                });
            }
            o.configure("Calendar", server.url("alice/"), "alice");
            o.load();
            return o;
        }

        [Fact]
        public void local_appointments_reach_the_server_and_their_changes_and_deletions_follow()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = synced(server, "one", "two"))
                {
                    string[] hrefs = server.list("alice/cal/");
                    Assert.Equal(2, hrefs.Length);
                    string one = hrefs.First(h => server.get(h).Contains(":one"));
                    Assert.Contains("DTSTART:" + new DateTime(2026, 12, 21, 10, 0, 0).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'"), server.get(one));
                    string etag = server.send("GET", one).Headers.ETag.Tag;

                    dynamic item = o.items("Calendar").First(i => i.Subject == "one");
                    item.Subject = "one edited";
                    item.Save();
                    o.sync();
                    Assert.Equal(hrefs.OrderBy(h => h), server.list("alice/cal/").OrderBy(h => h));
                    Assert.Contains(":one edited", server.get(one));
                    Assert.NotEqual(etag, server.send("GET", one).Headers.ETag.Tag);

                    o.items("Calendar").First(i => i.Subject == "two").Delete();
                    o.sync();
                    Assert.Equal(new[] { one }, server.list("alice/cal/"));
                }
            });
        }

        [Fact]
        public void server_events_reach_outlook_with_their_changes_and_deletions()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = synced(server))
                {
                    server.send("PUT", "alice/cal/three.ics", ics("three", "three"));
                    o.sync();
                    dynamic item = o.items("Calendar").Single();
                    Assert.Equal("three", item.Subject);
                    Assert.Equal(new DateTime(2026, 12, 20, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), item.Start);

                    server.send("PUT", "alice/cal/three.ics", ics("three", "three changed"));
                    o.sync();
                    Assert.Equal("three changed", o.items("Calendar").Single().Subject);

                    server.send("DELETE", "alice/cal/three.ics");
                    o.sync();
                    Assert.Empty(o.items("Calendar"));
                    Assert.Contains("three changed", File.ReadAllText(o.data_dir + DateTime.Now.Year + "-" + DateTime.Now.Month + "/three.ics"));
                }
            });
        }

        [Fact]
        public void an_idle_sync_and_a_restart_send_nothing()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                {
                    string dir;
                    using (var o = synced(server, "one"))
                    {
                        dir = o.dir;
                        o.sync();
                    }
                    using (var o = new outlook(dir))
                    {
                        o.load();
                        o.sync();
                        Assert.Single(o.items("Calendar"));
                    }
                    Assert.Equal(1, server.count("PUT"));
                    Assert.Equal(0, server.count("GET") + server.count("DELETE") + server.count("REPORT"));
                }
            });
        }

        [Fact]
        public void a_sync_asked_for_while_one_runs_follows_by_itself()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = synced(server))
                {
                    o.button("Sync now").PerformClick();
                    o.button("Syncing").PerformClick();
                    o.wait_for_syncs();
                    server.send("PUT", "alice/cal/three.ics", ics("three", "three"));
                    outlook.pump(() => o.items("Calendar").Length == 1, 15000);
                    Assert.Equal("three", o.items("Calendar").Single().Subject);
                }
            });
        }

        [Fact]
        public void on_a_conflict_the_server_copy_wins()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = synced(server, "one"))
                {
                    string href = server.list("alice/cal/").Single();
                    server.send("PUT", href, server.get(href).Replace(":one", ":server"));
                    dynamic item = o.items("Calendar").Single();
                    item.Subject = "local";
                    item.Save();
                    o.sync();
                    Assert.Contains("412", o.trace);
                    Assert.Equal("server", o.items("Calendar").Single().Subject);
                    Assert.Contains(":server", server.get(href));
                }
            });
        }

        [Fact]
        public void a_wrong_password_is_reported_once_and_deletes_nothing()
        {
            string[] boxes = outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = synced(server, "one", "two"))
                {
                    o.configure("Calendar", server.url("alice/"), "alice", "wrong");
                    o.items("Calendar").First(i => i.Subject == "two").Delete();
                    o.sync();
                    Assert.Contains("401", o.trace);
                    Assert.Equal(2, server.list("alice/cal/").Length);
                    Assert.Single(o.items("Calendar"));
                    outlook.pump(() => false, 500);
                }
            });
            Assert.Single(boxes);
        }
    }
}

/*
 * Checks that loading the add-in finds a configured calendar, syncs it once on its own and leaves
 * sync state behind on unload.
 */
using System;
using System.IO;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav_tests
{
    public class startup_tests
    {
        [Fact]
        public void startup_finds_and_syncs_a_configured_calendar_once()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = new outlook())
                {
                    // Added before configure and load, so the first automatic sync has one item to
                    // upload.
                    o.add("Calendar", Outlook.OlItemType.olAppointmentItem, i =>
                    {
                        i.Subject = "first";
                        i.Start = DateTime.Now;
                        i.End = DateTime.Now.AddHours(1);
                    });
                    o.configure("Calendar", server.url("alice/"), "alice");
                    o.load();
                    string trace = o.trace;
                    Assert.Contains("pelbeFen Outlook DAV v", trace);
                    Assert.Contains("DAV folder: Calendar (calendar/1)", trace);
                    // Exactly one automatic sync of the calendar during load.
                    Assert.Single(System.Text.RegularExpressions.Regex.Matches(trace, "sync Calendar \\(auto\\)"));
                    Assert.Single(server.list("alice/cal/"));
                    o.unload();
                    // Unload leaves a .json file named by the folder's EntryID next to its .xml
                    // config.
                    Assert.True(File.Exists(o.data_dir + o.folder("Calendar").EntryID + ".json"));
                }
            });
        }
    }
}

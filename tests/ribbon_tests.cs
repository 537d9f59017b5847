/*
 * Tests for the add-in's ribbon buttons, each running inside outlook.run against a new store and,
 * where syncing is involved, a local radicale server.
 */
using System;
using System.IO;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav_tests
{
    public class ribbon_tests
    {
        [Fact]
        public void self_test_runs_through_without_a_failure_box()
        {
            // Titles of add-in message boxes closed while the test ran; none means the self-test
            // reported no failure.
            string[] boxes = outlook.run(() =>
            {
                using (var o = new outlook())
                {
                    o.load();
                    o.button("Self-test").PerformClick();
                    Assert.Contains("self-test done", o.trace);
                    // The self-test leaves no test folder behind.
                    Assert.Null(o.folder("pelbeFen Outlook DAV test"));
                }
            });
            Assert.Empty(boxes);
        }

        [Fact]
        public void sync_now_syncs_every_configured_folder_and_shows_it_on_the_button()
        {
            outlook.run(() =>
            {
                // Two folders configured with different users, and a tasks collection limited to
                // VTODO.
                using (var server = new radicale("alice/cal:VCALENDAR", "bob/tasks:VCALENDAR:VTODO"))
                using (var o = new outlook())
                {
                    o.configure("Calendar", server.url("alice/"), "alice");
                    o.configure("Tasks", server.url("bob/"), "bob");
                    o.load();
                    o.add("Calendar", Outlook.OlItemType.olAppointmentItem, i => i.Subject = "meeting");
                    o.add("Tasks", Outlook.OlItemType.olTaskItem, i => i.Subject = "chore");
                    o.button("Sync now").PerformClick();
                    // Read right after the click, before any pumping: one running sync per
                    // configured folder.
                    Assert.Equal("Syncing (2)", o.button("Sync").Label);
                    o.wait_for_syncs();
                    Assert.Single(server.list("alice/cal/"));
                    Assert.Single(server.list("bob/tasks/"));
                }
            });
        }

        [Fact]
        public void settings_starts_the_folder_setup_for_the_current_folder()
        {
            outlook.run(() =>
            {
                using (var o = new outlook())
                {
                    o.load();
                    // Settings acts on the explorer's current folder, and the trace names the
                    // setup page and that folder's EntryID.
                    o.app.ActiveExplorer().CurrentFolder = o.folder("Contacts");
                    o.button("Settings").PerformClick();
                    Assert.Matches("starting configuration in .*folder_setup.hta for folder " + o.folder("Contacts").EntryID, o.trace);
                }
            });
        }

        [Fact]
        public void a_typed_password_is_stored_encrypted_and_logs_in()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("alice/cal:VCALENDAR"))
                using (var o = new outlook())
                {
                    o.configure("Calendar", server.url("alice/"), "alice");
                    o.add("Calendar", Outlook.OlItemType.olAppointmentItem, i => i.Subject = "meeting");
                    o.load();
                    // After load the config file no longer holds the typed password: new_password
                    // and the plain secret are gone and a password element took their place.
                    string config = File.ReadAllText(o.data_dir + o.folder("Calendar").EntryID + ".xml");
                    Assert.DoesNotContain("new_password", config);
                    Assert.DoesNotContain("secret", config);
                    Assert.Contains("<password>", config);
                    // The one upload shows that logging in with the stored password worked.
                    Assert.Single(server.list("alice/cal/"));
                }
            });
        }
    }
}

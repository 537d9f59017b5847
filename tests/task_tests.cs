using System;
using System.Linq;
using outlook_dav;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav_tests
{
    public class task_tests
    {
        /// <summary>
        /// Dates without a time of day, exported as VALUE=DATE.
        /// </summary>
        static readonly DateTime start = new DateTime(2026, 12, 15), due = new DateTime(2026, 12, 18);

        [Fact]
        public void tasks_travel_as_vtodos_both_ways()
        {
            outlook.run(() =>
            {
                using (var server = new radicale("bob/tasks:VCALENDAR:VTODO"))
                using (var o = new outlook())
                {
                    // Both tasks exist before load, so the first automatic sync uploads them.
                    foreach (string s in new[] { "one", "two" })
                    {
                        o.add("Tasks", Outlook.OlItemType.olTaskItem, t =>
                        {
                            t.Subject = s;
                            t.StartDate = start;
                            t.DueDate = due;
                            t.Status = Outlook.OlTaskStatus.olTaskInProgress;
                            t.PercentComplete = 50;
                        });
                    }
                    o.configure("Tasks", server.url("bob/"), "bob");
                    o.load();
                    string[] hrefs = server.list("bob/tasks/");
                    Assert.Equal(2, hrefs.Length);
                    foreach (string h in hrefs)
                    {
                        string vtodo = server.get(h);
                        // In-progress status maps to STATUS:IN-PROCESS, and start and due go out
                        // as dates only.
                        foreach (string line in new[] { "BEGIN:VTODO", "DTSTART;VALUE=DATE:20261215", "DUE;VALUE=DATE:20261218",
                            "STATUS:IN-PROCESS", "PERCENT-COMPLETE:50" })
                            Assert.Contains(line, vtodo);
                    }

                    // A completed task written straight to the server, with its completion time in
                    // UTC.
                    server.send("PUT", "bob/tasks/done.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VTODO\r\n" +
                        "UID:done\r\nDTSTAMP:20261201T080000Z\r\nSUMMARY:done\r\nSTATUS:COMPLETED\r\nCOMPLETED:20261210T120000Z\r\n" +
                        "END:VTODO\r\nEND:VCALENDAR\r\n");
                    o.sync();
                    dynamic task = o.items("Tasks").Single(t => t.Subject == "done");
                    Assert.Equal(Outlook.OlTaskStatus.olTaskComplete, task.Status);
                    // 12:00 UTC arrives as the same instant in local time.
                    Assert.Equal(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), task.DateCompleted);

                    // One sync now has to push the local edit and pick up the server-side
                    // deletion.
                    task.PercentComplete = 75;
                    task.Save();
                    server.send("DELETE", hrefs[0]);
                    o.sync();
                    // The local edit reached the server-made task under its own href.
                    Assert.Contains("PERCENT-COMPLETE:75", server.get("bob/tasks/done.ics"));
                    // Three tasks minus the one deleted on the server.
                    Assert.Equal(2, o.items("Tasks").Length);
                }
            });
        }

        static Outlook.TaskItem sample(outlook o)
        {
            Outlook.TaskItem t = o.app.CreateItem(Outlook.OlItemType.olTaskItem);
            t.Subject = "report; draft";
            t.StartDate = start;
            t.DueDate = due;
            t.ActualWork = 30;
            t.TotalWork = 90;
            t.CardData = "card";
            t.Complete = true;
            t.Ordinal = 7;
            t.Owner = "alice";
            t.Role = "lead";
            t.SchedulePlusPriority = "A";
            t.StatusOnCompletionRecipients = "bob";
            t.StatusUpdateRecipients = "carol";
            t.TeamTask = true;
            t.ToDoTaskOrdinal = new DateTime(2026, 12, 1, 8, 30, 15);
            t.ContactNames = "dave";
            t.Body = "chapter 2 first;\nthen, the rest";
            t.Importance = Outlook.OlImportance.olImportanceHigh;
            t.Categories = "Work, Home";
            t.Sensitivity = Outlook.OlSensitivity.olPrivate;
            return t;
        }

        static void assert_same(Outlook.TaskItem a, Outlook.TaskItem b)
        {
            Assert.Equal(a.Subject, b.Subject);
            Assert.Equal(a.StartDate, b.StartDate);
            Assert.Equal(a.DueDate, b.DueDate);
            // Compared as arrays, so a failure shows every value of the group at once.
            Assert.Equal(new object[] { a.Body, a.Importance, a.Categories, a.Sensitivity }, new object[] { b.Body, b.Importance, b.Categories, b.Sensitivity });
            Assert.Equal(new object[] { a.ActualWork, a.TotalWork, a.CardData, a.Complete, a.Ordinal, a.Owner, a.Role,
                a.SchedulePlusPriority, a.StatusOnCompletionRecipients, a.StatusUpdateRecipients, a.TeamTask, a.ToDoTaskOrdinal, a.ContactNames },
                new object[] { b.ActualWork, b.TotalWork, b.CardData, b.Complete, b.Ordinal, b.Owner, b.Role,
                b.SchedulePlusPriority, b.StatusOnCompletionRecipients, b.StatusUpdateRecipients, b.TeamTask, b.ToDoTaskOrdinal, b.ContactNames });
        }

        [Fact]
        public void export_then_import_gives_back_the_task()
        {
            outlook.run(() =>
            {
                using (var o = new outlook())
                {
                    o.load();
                    Outlook.TaskItem t = sample(o);
                    // Exports without the flag and imports the text again; every field set in
                    // sample must survive.
                    assert_same(t, o.addin.import_task_item(o.addin.export_task_item(t, false)));
                }
            });
        }

        [Fact]
        public void a_google_task_travels_as_an_event_with_the_due_date_as_its_end()
        {
            outlook.run(() =>
            {
                using (var o = new outlook())
                {
                    o.load();
                    Outlook.TaskItem t = sample(o);
                    // With this start date the exported event's DTSTART takes the due date, as the
                    // asserts below show.
                    t.StartDate = new DateTime(4501, 1, 1);
                    string s = o.addin.export_task_item(t, true);
                    // Turns the VTODO into a VEVENT whose end is the due date.
                    ThisAddIn.todo_to_event(ref s);
                    Assert.Contains("BEGIN:VEVENT", s);
                    Assert.DoesNotContain("VTODO", s);
                    Assert.Contains("DTEND;VALUE=DATE:20261218", s);
                    Assert.Contains("DTSTART;VALUE=DATE:20261218", s);
                    // Back to a VTODO, which now carries the due date as DUE.
                    ThisAddIn.event_to_todo(ref s);
                    Assert.Contains("DUE;VALUE=DATE:20261218", s);
                    Outlook.TaskItem back = o.addin.import_task_item(s);
                    Assert.Equal(due, back.DueDate);
                    // Text with a semicolon and a newline survives both conversions and the
                    // import.
                    Assert.Equal("report; draft", back.Subject);
                    Assert.Equal(t.Body, back.Body);
                }
            });
        }
    }
}

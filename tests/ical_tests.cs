/*
 * Unit tests for the add-in's static iCalendar text helpers, which read a string or edit it in
 * place by ref, and for the mock_server's conditional requests and renamed uploads.
 */
using System;
using System.Collections.Generic;
using outlook_dav;
using ucaldav;
using Xunit;

namespace outlook_dav_tests
{
    public class ical_tests
    {
        [Fact]
        public void find_element_matches_whole_property_names_and_unfolds()
        {
            // The X- line holds COMPLETE inside its name, and COMPLETED carries a quoted parameter
            // with a colon and is folded onto a line starting with a space.
            string s = "BEGIN:VTODO\r\nX-CFOSDAV-COMPLETE:T\r\nCOMPLETED;TZID=\"a:b\":20261210\r\n T120000\r\nEND:VTODO\r\n";
            string key, value;
            Assert.True(ThisAddIn.find_element(s, "COMPLETED", out key, out value));
            Assert.Equal("COMPLETED;TZID=\"a:b\"", key);
            Assert.Equal("20261210T120000", value);
            // COMPLETE must match neither the X- property nor COMPLETED.
            Assert.False(ThisAddIn.find_element(s, "COMPLETE", out key, out value));
        }

        [Fact]
        public void icalendar_to_datetime_reads_dates_utc_and_zones()
        {
            // A VALUE=DATE key gives midnight with no conversion; a trailing Z is read as UTC and
            // turned into local time.
            Assert.Equal(new DateTime(2026, 12, 10), ThisAddIn.icalendar_to_datetime("20261210", "DUE;VALUE=DATE", ""));
            Assert.Equal(new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(),
                ThisAddIn.icalendar_to_datetime("20261210T120000Z", "COMPLETED", ""));
            string tz = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:Somewhere\nBEGIN:STANDARD\nTZOFFSETTO:+0300\nEND:STANDARD\nEND:VTIMEZONE\n";
            // Somewhere is at +0300, so 12:00 there is 09:00 UTC, shown in local time.
            Assert.Equal(new DateTime(2026, 12, 10, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(),
                ThisAddIn.icalendar_to_datetime("20261210T120000", "DTSTART;TZID=Somewhere", tz));
        }

        [Fact]
        public void check_timezone2_turns_zoned_times_into_utc_and_drops_the_zones()
        {
            string s = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:Somewhere\nBEGIN:STANDARD\nTZOFFSETTO:+0300\nEND:STANDARD\nEND:VTIMEZONE\n" +
                "BEGIN:VEVENT\nDTSTART;TZID=Somewhere:20261210T120000\nDTEND;VALUE=DATE:20261211\nEND:VEVENT\nEND:VCALENDAR\n";
            ThisAddIn.check_timezone2(ref s);
            // The VTIMEZONE block goes, DTSTART becomes 09:00 UTC with a Z, and the date-only
            // DTEND stays.
            Assert.Equal("BEGIN:VCALENDAR\nBEGIN:VEVENT\nDTSTART:20261210T090000Z\nDTEND;VALUE=DATE:20261211\nEND:VEVENT\nEND:VCALENDAR\n", s);
        }

        [Fact]
        public void export_fixes_organizer_uid_and_calendar_elements()
        {
            string s = "BEGIN:VCALENDAR\nBEGIN:VEVENT\nORGANIZER;CN=Me:invalid:nomail\nUID:old\nEND:VEVENT\nEND:VCALENDAR\n";
            ThisAddIn.check_organizer(ref s);
            // The UID becomes the href's file name without .ics, here abc-1.
            ThisAddIn.check_uid(ref s, "/begenda/u/cal/abc-1.ics");
            ThisAddIn.add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
            // A second call must not add the element again; it sits right after BEGIN:VCALENDAR,
            // and the ORGANIZER without a mail address is gone.
            ThisAddIn.add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
            Assert.Equal("BEGIN:VCALENDAR\nX-MS-OLK-FORCEINSPECTOROPEN:TRUE\nBEGIN:VEVENT\nUID:abc-1\nEND:VEVENT\nEND:VCALENDAR\n", s);
            // An ORGANIZER with a MAILTO address is kept, unlike the one above.
            s = "BEGIN:VEVENT\nORGANIZER;CN=Me:MAILTO:me@mail.example\nEND:VEVENT\n";
            ThisAddIn.check_organizer(ref s);
            Assert.Contains("ORGANIZER", s);
        }

        [Fact]
        public void the_mock_server_checks_if_match_and_renames_uploads()
        {
            var m = new mock_server();
            m.init();
            m.rename_uploads = true;
            var none = new Dictionary<string, string>();
            Dictionary<string, string> r = m.request("PUT", "http://h:8080/cal/a.ics", "BEGIN:VCALENDAR", none);
            string url = r["Location"];
            Assert.StartsWith("http://h:8080/cal/", url);
            Assert.Equal("", m.get_entry("http://h/cal/a.ics"));
            var stale = new Dictionary<string, string> { { "If-Match", "\"stale\"" } };
            // A stale If-Match is refused with 412 for both PUT and DELETE, leaving the stored
            // body as it was.
            Assert.Equal("412", m.request("PUT", url, "x", stale)["Status"]);
            Assert.Equal("412", m.request("DELETE", url, null, stale)["Status"]);
            Assert.Equal("BEGIN:VCALENDAR", m.get_entry(url));
            Assert.Equal(1, m.get_entry_cnt());
            // Three, matching the three request calls, the refused ones included.
            Assert.Equal(3, m.get_op_cnt());
        }
    }
}

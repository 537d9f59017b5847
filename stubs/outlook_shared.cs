// Stands in for Outlook's OpenSharedItem (.ics/.vcf) and SaveAs (its own iCalendar and vCard 2.1 forms).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook;

internal static class shared_format
{
    static readonly CultureInfo inv = CultureInfo.InvariantCulture;

    internal static object open(Application app, string path)
    {
        // Unfolded: a line break followed by a space or tab goes.
        string[] lines = Regex.Split(Regex.Replace(File.ReadAllText(path), "(\r\n|\n|\r)[ \t]", ""), "\r\n|\n|\r");
        List<string[]> p = component(lines, "VEVENT");
        if (p != null)
        {
            var a = new AppointmentItem(app);
            a.Subject = text(p, "SUMMARY");
            a.Body = text(p, "DESCRIPTION");
            a.Location = text(p, "LOCATION");
            int priority = int.TryParse(find(p, "PRIORITY")?[2].Trim(), out int value) ? value : 0;
            a.Importance = priority >= 1 && priority <= 4 ? OlImportance.olImportanceHigh
                : priority >= 6 && priority <= 9 ? OlImportance.olImportanceLow : OlImportance.olImportanceNormal;
            a.Categories = string.Join(", ", Regex.Split(find(p, "CATEGORIES")?[2] ?? "", @"(?<!\\),").Select(c => unescape(c).Trim()).Where(c => c != ""));
            string cls = find(p, "CLASS")?[2].Trim().ToUpperInvariant();
            a.Sensitivity = cls == "PRIVATE" ? OlSensitivity.olPrivate : cls == "CONFIDENTIAL" ? OlSensitivity.olConfidential : OlSensitivity.olNormal;
            a.st.uid = find(p, "UID")?[2].Trim() ?? a.st.uid;
            string[] start = find(p, "DTSTART"), end = find(p, "DTEND");
            if (start != null)
                a.Start = ics_time(start);
            a.End = end != null ? ics_time(end) : a.Start + duration(find(p, "DURATION")?[2]);
            return a;
        }
        p = component(lines, "VCARD") ?? throw new InvalidDataException(path + " holds neither an event nor a vCard");
        var c = new ContactItem(app);
        string[] n = Regex.Split(find(p, "N")?[2] ?? "", @"(?<!\\);");
        c.LastName = unescape(n[0]);
        c.FirstName = n.Length > 1 ? unescape(n[1]) : "";
        c.FullName = text(p, "FN");
        c.Email1Address = find(p, "EMAIL")?[2].Trim() ?? "";
        c.st.photo = find(p, "PHOTO")?[3];
        c.st.uid = find(p, "UID")?[2].Trim();
        return c;
    }

    // The properties of the first component of that kind, without those of components inside it.
    static List<string[]> component(string[] lines, string kind)
    {
        int i = Array.FindIndex(lines, l => l.Trim().ToUpperInvariant() == "BEGIN:" + kind);
        if (i < 0)
            return null;
        var props = new List<string[]>();
        for (int depth = 0; ++i < lines.Length && depth >= 0;)
        {
            string[] p = split(lines[i]);
            if (p != null && (p[0] == "BEGIN" || p[0] == "END"))
                depth += p[0] == "BEGIN" ? 1 : -1;
            else if (p != null && depth == 0)
                props.Add(p);
        }
        return props;
    }

    static string[] find(List<string[]> props, string name) => props.FirstOrDefault(p => p[0] == name);

    static string text(List<string[]> props, string name) => unescape(find(props, name)?[2] ?? "");

    // { upper-case name, parameters, value after the first ':' outside quotes, whole line }
    static string[] split(string line)
    {
        Match m = Regex.Match(line, "^([^;:]+)((?:;(?:\"[^\"]*\"|[^\";:])*)*):(.*)$", RegexOptions.Singleline);
        return m.Success ? new[] { m.Groups[1].Value.Trim().ToUpperInvariant(), m.Groups[2].Value, m.Groups[3].Value, line } : null;
    }

    static string param(string pars, string key)
    {
        Match m = Regex.Match(pars, ";" + key + "=(?:\"([^\"]*)\"|([^;]*))", RegexOptions.IgnoreCase);
        return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }

    static string unescape(string s) => Regex.Replace(s, @"\\([\\;,nN])", m => "nN".Contains(m.Groups[1].Value) ? "\n" : m.Groups[1].Value);

    static string escape(string s) =>
        Regex.Replace((s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,"), "\r\n|\n|\r", "\\n");

    static DateTime local(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Local);

    static DateTime ics_time(string[] p)
    {
        string v = p[2].Trim();
        if (param(p[1], "VALUE")?.ToUpperInvariant() == "DATE" || Regex.IsMatch(v, @"^\d{8}$"))
            return local(DateTime.ParseExact(v.Substring(0, 8), "yyyyMMdd", inv));
        if (v.EndsWith("Z"))
            return DateTime.ParseExact(v, "yyyyMMdd'T'HHmmss'Z'", inv, DateTimeStyles.AssumeUniversal);
        DateTime t = DateTime.ParseExact(v, "yyyyMMdd'T'HHmmss", inv);
        string tzid = param(p[1], "TZID");
        if (tzid != null)
        {
            try
            {
                return local(TimeZoneInfo.ConvertTime(t, TimeZoneInfo.FindSystemTimeZoneById(tzid), TimeZoneInfo.Local));
            }
            catch (Exception)
            {
                // An unknown zone (or a time it cannot convert): the time is taken as local.
            }
        }
        return local(t);
    }

    static TimeSpan duration(string v)
    {
        Match m = Regex.Match(v?.Trim() ?? "", @"^\+?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$");
        Func<int, int> n = g => m.Groups[g].Success ? int.Parse(m.Groups[g].Value) : 0;
        return new TimeSpan(n(1) * 7 + n(2), n(3), n(4), n(5));
    }

    static string utc(DateTime t) => t.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", inv);

    internal static void save_as(item_state st, string path, OlSaveAsType type)
    {
        var lines = new List<string>();
        void add(string head, string value)
        {
            if (!string.IsNullOrEmpty(value))
                lines.Add(head + value);
        }
        if (type == OlSaveAsType.olICal && st.item is AppointmentItem a)
        {
            lines.AddRange(new[]
            {
                "BEGIN:VCALENDAR", "PRODID:-//Outlook stand-in//EN", "VERSION:2.0", "METHOD:PUBLISH",
                "X-WR-CALNAME:" + (st.folder?.Name ?? "Calendar"), "BEGIN:VEVENT"
            });
            if (!string.IsNullOrEmpty(a.Categories))
                lines.Add("CATEGORIES:" + string.Join(",", a.Categories.Split(',').Select(c => escape(c.Trim()))));
            lines.AddRange(new[]
            {
                "CLASS:" + new[] { "PUBLIC", "PRIVATE", "PRIVATE", "CONFIDENTIAL" }[(int)a.Sensitivity], "DTEND:" + utc(a.End),
                "DTSTAMP:" + utc(DateTime.Now), "DTSTART:" + utc(a.Start), "LAST-MODIFIED:" + utc(st.lmt)
            });
            add("LOCATION:", escape(a.Location));
            add("DESCRIPTION:", escape(a.Body));
            lines.AddRange(new[]
            {
                "PRIORITY:" + new[] { 9, 5, 1 }[(int)a.Importance], "SEQUENCE:0", "SUMMARY;LANGUAGE=en-us:" + escape(a.Subject), "TRANSP:OPAQUE",
                "UID:" + st.uid, "END:VEVENT", "END:VCALENDAR"
            });
        }
        else if (type == OlSaveAsType.olVCard && st.item is ContactItem c)
        {
            string fn = string.IsNullOrEmpty(c.FullName) ? (c.FirstName + " " + c.LastName).Trim() : c.FullName;
            lines.AddRange(new[] { "BEGIN:VCARD", "VERSION:2.1", "N;LANGUAGE=en-us:" + c.LastName + ";" + c.FirstName, "FN:" + fn });
            add("EMAIL;PREF;INTERNET:", c.Email1Address);
            add("TEL;WORK;VOICE:", c.BusinessTelephoneNumber);
            add("TEL;HOME;VOICE:", c.HomeTelephoneNumber);
            add("TEL;CELL;VOICE:", c.MobileTelephoneNumber);
            // the UID of an imported vCard is kept, so that the server sees the same card again
            add("UID:", st.uid);
            // The kept PHOTO line, folded into lines of at most 75 characters.
            for (int i = 0; i < (st.photo?.Length ?? 0); i += i == 0 ? 75 : 74)
                lines.Add((i == 0 ? "" : " ") + st.photo.Substring(i, Math.Min(i == 0 ? 75 : 74, st.photo.Length - i)));
            lines.AddRange(new[] { "REV:" + utc(st.lmt), "END:VCARD" });
        }
        else
            throw new NotSupportedException("the stand-in cannot save a " + st.item.GetType().Name + " as " + type);
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
    }
}

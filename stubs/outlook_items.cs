// Stands in for Outlook's items (Microsoft.Office.Interop.Outlook), each kept in a file named by its EntryID.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook;

// What every item has: its state and file, with EntryID, LastModificationTime, Save, Delete and Move.
public abstract class outlook_item
{
    internal readonly item_state st;
    internal outlook_item(Application app, OlItemType kind) { st = new(app, this, kind); }

    public string EntryID => st.entry_id;
    public DateTime LastModificationTime => st.lmt;
    /// <summary>
    /// In Outlook, saving an item that is in no folder yet stores it in the default folder for its
    /// type and assigns an EntryID; in this stub such an item is not written and keeps an empty
    /// EntryID, and only LastModificationTime moves forward.
    /// </summary>
    public void Save() => st.save();
    /// <summary>
    /// Outlook moves a deleted item to the Deleted Items folder; this stub removes its file and
    /// cache entry outright.
    /// </summary>
    public void Delete() => st.delete();
    public object Move(Folder dest) => st.move(dest);
}

// What appointments and tasks share, the fields import_task_item copies from one to the other.
public abstract class dated_item : outlook_item
{
    internal dated_item(Application app, OlItemType kind) : base(app, kind) { }

    public string Subject { get; set; }
    public string Body { get; set; }
    // Outlook keeps one body with two views; the stand-in's RTFBody carries the same text as UTF-8 bytes.
    public object RTFBody
    {
        get => Body == null ? null : Encoding.UTF8.GetBytes(Body);
        set => Body = value == null ? null : Encoding.UTF8.GetString((byte[])value);
    }
    public string Categories { get; set; }
    public string Companies { get; set; }
    public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
    public int InternetCodepage { get; set; }
    public string Mileage { get; set; }
    public bool NoAging { get; set; }
    public bool ReminderOverrideDefault { get; set; }
    public bool ReminderPlaySound { get; set; }
    public bool ReminderSet { get; set; }
    public string ReminderSoundFile { get; set; }
    public OlSensitivity Sensitivity { get; set; }
    public bool UnRead { get; set; }
}

public class AppointmentItem : dated_item
{
    internal AppointmentItem(Application app) : base(app, OlItemType.olAppointmentItem) { }

    public void SaveAs(string path, OlSaveAsType type) => shared_format.save_as(st, path, type);

    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Location { get; set; }
    public int ReminderMinutesBeforeStart { get; set; } = 15;
}

public class TaskItem : dated_item
{
    internal TaskItem(Application app) : base(app, OlItemType.olTaskItem) { }

    public DateTime StartDate { get; set; } = item_state.none;
    public DateTime DueDate { get; set; } = item_state.none;
    public DateTime ReminderTime { get; set; } = item_state.none;
    public DateTime DateCompleted { get; set; } = item_state.none;
    public bool Complete { get; set; }
    public OlTaskStatus Status { get; set; }
    public int PercentComplete { get; set; }
    public string ContactNames { get; set; }
    public int ActualWork { get; set; }
    public int TotalWork { get; set; }
    public string CardData { get; set; }
    public int Ordinal { get; set; }
    public string Owner { get; set; }
    public string Role { get; set; }
    public string SchedulePlusPriority { get; set; }
    public string StatusOnCompletionRecipients { get; set; }
    public string StatusUpdateRecipients { get; set; }
    public bool TeamTask { get; set; }
    public DateTime ToDoTaskOrdinal { get; set; } = item_state.none;
}

public class ContactItem : outlook_item
{
    internal ContactItem(Application app) : base(app, OlItemType.olContactItem) { }

    public void SaveAs(string path, OlSaveAsType type) => shared_format.save_as(st, path, type);

    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string FullName { get; set; }
    public string Email1Address { get; set; }
    public string Language { get; set; } = "en-us";
    public bool HasPicture => st.photo != null;
    public string BusinessTelephoneNumber { get; set; }
    public string Business2TelephoneNumber { get; set; }
    public string HomeTelephoneNumber { get; set; }
    public string Home2TelephoneNumber { get; set; }
    public string MobileTelephoneNumber { get; set; }
    public string BusinessFaxNumber { get; set; }
    public string HomeFaxNumber { get; set; }
    public string PagerNumber { get; set; }
    public string CarTelephoneNumber { get; set; }
    public string OtherTelephoneNumber { get; set; }
}

// What the item classes share: folder, EntryID, LastModificationTime, UID, PHOTO line, file.
internal sealed class item_state
{
    internal static readonly DateTime none = new(4501, 1, 1);
    static readonly CultureInfo inv = CultureInfo.InvariantCulture;
    readonly Application app;
    readonly OlItemType kind;
    internal readonly object item;
    internal Folder folder;
    internal string entry_id = "";
    internal DateTime lmt = DateTime.Now;
    internal string uid;
    internal string photo;

    internal item_state(Application app, object item, OlItemType kind)
    {
        this.app = app;
        this.item = item;
        this.kind = kind;
        uid = kind == OlItemType.olAppointmentItem ? Guid.NewGuid().ToString("D").ToUpperInvariant() : null;
        // Outlook gives "" for a text property that was never set.
        foreach (PropertyInfo p in settable(item).Where(p => p.PropertyType == typeof(string) && p.GetValue(item) == null))
            p.SetValue(item, "");
    }

    internal static string new_id() => Guid.NewGuid().ToString("N").ToUpperInvariant();

    internal static item_state create(Application app, OlItemType type) =>
        type == OlItemType.olAppointmentItem ? new AppointmentItem(app).st
        : type == OlItemType.olTaskItem ? new TaskItem(app).st
        : type == OlItemType.olContactItem ? new ContactItem(app).st
        : throw new ArgumentException("the stand-in cannot create a " + type);

    static IEnumerable<PropertyInfo> settable(object o) =>
        o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetSetMethod() != null);

    string file => Path.Combine(folder.dir, entry_id);

    internal void save()
    {
        DateTime now = DateTime.Now;
        lmt = now > lmt.AddMilliseconds(1) ? now : lmt.AddMilliseconds(1);
        if (folder != null)
            write();
    }

    internal void delete()
    {
        if (folder != null && File.Exists(file))
            File.Delete(file);
        app.cache.Remove(entry_id);
        folder = null;
    }

    internal object move(Folder dest)
    {
        Folder old = folder;
        entry_id = entry_id == "" ? new_id() : entry_id;
        folder = dest;
        write();
        if (old != null && old.dir != dest.dir)
            File.Delete(Path.Combine(old.dir, entry_id));
        app.cache[entry_id] = this;
        return item;
    }

    void write()
    {
        var v = new Dictionary<string, string>
        {
            ["Type"] = ((int)kind).ToString(), ["LastModificationTime"] = text(lmt), ["uid"] = uid, ["photo"] = photo
        };
        foreach (PropertyInfo p in settable(item))
            v[p.Name] = text(p.GetValue(item));
        write_lines(file, v);
    }

    // RTFBody holds a byte array, as in Outlook.
    static string text(object x) => x == null ? null : x is DateTime d ? d.ToString("o", inv)
        : x is Enum ? Convert.ToInt32(x).ToString() : x is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(x, inv);

    static object parse(Type t, string s) =>
        t == typeof(DateTime) ? DateTime.Parse(s, inv, DateTimeStyles.RoundtripKind)
        : t.IsEnum ? Enum.ToObject(t, int.Parse(s))
        : t == typeof(object) ? Convert.FromBase64String(s)
        : Convert.ChangeType(s, t, inv);

    // The item kept as id in folder: the cached object, else read from its file.
    internal static object load(Application app, Folder folder, string id)
    {
        if (app.cache.TryGetValue(id, out item_state st))
            return st.item;
        Dictionary<string, string> v = read_lines(Path.Combine(folder.dir, id));
        st = create(app, (OlItemType)int.Parse(v["Type"]));
        st.folder = folder;
        st.entry_id = id;
        st.lmt = (DateTime)parse(typeof(DateTime), v["LastModificationTime"]);
        v.TryGetValue("uid", out st.uid);
        v.TryGetValue("photo", out st.photo);
        foreach (PropertyInfo p in settable(st.item).Where(p => v.ContainsKey(p.Name)))
            p.SetValue(st.item, parse(p.PropertyType, v[p.Name]));
        app.cache[id] = st;
        return st.item;
    }

    // Name=value lines (null values left out), with \, CR and LF in a value written as \\, \r and \n.
    internal static void write_lines(string path, Dictionary<string, string> values) =>
        File.WriteAllLines(path, values.Where(p => p.Value != null).Select(p => p.Key + "="
            + p.Value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n")));

    internal static Dictionary<string, string> read_lines(string path)
    {
        Dictionary<string, string> d = new();
        foreach (string line in File.ReadAllLines(path).Where(l => l.IndexOf('=') > 0))
            d[line.Substring(0, line.IndexOf('='))] = Regex.Unescape(line.Substring(line.IndexOf('=') + 1));
        return d;
    }
}

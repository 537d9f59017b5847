// Stands in for Outlook (Microsoft.Office.Interop.Outlook): application, session and folders, kept on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook;

public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3 }
public enum OlDefaultFolders { olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10, olFolderTasks = 13 }
public enum OlSaveAsType { olVCard = 6, olICal = 8 }
public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }
public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

public class Application
{
    internal readonly string store_dir;
    // Item objects by EntryID, so that the same stored item is always the same object.
    internal readonly Dictionary<string, item_state> cache = new();
    readonly Explorer explorer = new();

    // Host only: opens the store kept in store_dir, making it (with its one root) when missing.
    public Application(string store_dir)
    {
        this.store_dir = Path.GetFullPath(store_dir);
        Directory.CreateDirectory(this.store_dir);
        Session = new NameSpace(this);
        if (Session.Folders.Count == 0)
            Session.Folders.Add("Personal Folders", OlDefaultFolders.olFolderInbox);
    }

    public NameSpace Session { get; }
    public dynamic CreateItem(OlItemType type) => item_state.create(this, type).item;
    public Explorer ActiveExplorer() => explorer;
}

public class Explorer
{
    internal Explorer() { }
    public Folder CurrentFolder { get; set; }
}

public class NameSpace
{
    readonly Application app;
    internal NameSpace(Application app) { this.app = app; }
    public Folders Folders => new(app, null);
    public dynamic OpenSharedItem(string path) => shared_format.open(app, path);
}

public interface _Folders
{
    dynamic GetFirst();
    dynamic GetNext();
    int Count { get; }
    dynamic Add(string name, object type);
}

public class Folders : _Folders
{
    readonly Application app;
    readonly Folder owner;
    List<Folder> walk = new();
    int pos;

    internal Folders(Application app, Folder owner)
    {
        this.app = app;
        this.owner = owner;
    }

    string dir => owner?.dir ?? app.store_dir;

    // The folders kept in the subdirectories of dir, by name.
    List<Folder> list => Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, Folder.meta_file)))
        .Select(d => new Folder(app, owner, d)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public int Count => list.Count;
    public dynamic GetNext() => pos < walk.Count ? walk[pos++] : null;

    public dynamic GetFirst()
    {
        walk = list;
        pos = 0;
        return GetNext();
    }

    public dynamic Add(string name, object type)
    {
        OlItemType t = owner?.DefaultItemType ?? OlItemType.olMailItem;
        if (type is OlDefaultFolders d)
        {
            t = d == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem
                : d == OlDefaultFolders.olFolderTasks ? OlItemType.olTaskItem
                : d == OlDefaultFolders.olFolderContacts ? OlItemType.olContactItem : OlItemType.olMailItem;
        }
        string id = item_state.new_id();
        Directory.CreateDirectory(Path.Combine(dir, id));
        item_state.write_lines(Path.Combine(dir, id, Folder.meta_file), new Dictionary<string, string>
        {
            ["Name"] = name, ["EntryID"] = id, ["DefaultItemType"] = ((int)t).ToString()
        });
        return new Folder(app, owner, Path.Combine(dir, id));
    }
}

public class Folder
{
    internal const string meta_file = "folder.meta";
    readonly Application app;
    readonly Folder parent;
    internal readonly string dir;

    internal Folder(Application app, Folder parent, string dir)
    {
        Dictionary<string, string> meta = item_state.read_lines(Path.Combine(dir, meta_file));
        this.app = app;
        this.parent = parent;
        this.dir = dir;
        Name = meta["Name"];
        EntryID = meta["EntryID"];
        DefaultItemType = (OlItemType)int.Parse(meta["DefaultItemType"]);
    }

    public string Name { get; }
    public string EntryID { get; }
    public OlItemType DefaultItemType { get; }
    public string FolderPath => (parent == null ? "\\\\" : parent.FolderPath + "\\") + Name;
    public Items Items => new(app, this);
    public Folders Folders => new(app, this);

    public void Delete()
    {
        Directory.Delete(dir, true);
        app.cache.Values.Where(s => !Directory.Exists(s.folder.dir)).ToList().ForEach(s => s.delete());
    }
}

public class Items
{
    readonly Application app;
    readonly Folder folder;
    List<object> walk = new();
    int pos;

    internal Items(Application app, Folder folder)
    {
        this.app = app;
        this.folder = folder;
    }

    // The EntryIDs of the folder's items: the names of the files in its directory but the metadata.
    List<string> ids => Directory.GetFiles(folder.dir).Select(Path.GetFileName)
        .Where(n => n != Folder.meta_file).OrderBy(n => n, StringComparer.Ordinal).ToList();

    public int Count => ids.Count;
    public dynamic GetNext() => pos < walk.Count ? walk[pos++] : null;

    public dynamic GetFirst()
    {
        walk = ids.Select(id => item_state.load(app, folder, id)).ToList();
        pos = 0;
        return GetNext();
    }
}

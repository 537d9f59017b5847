// Stands in for the VSTO runtime: the Outlook add-in base, the ribbon types, the StartupObject attribute.
using System;
using System.Collections.Generic;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools.Outlook
{
    public abstract class OutlookAddInBase
    {
        Microsoft.Office.Interop.Outlook.Application application;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }

        protected virtual void FinishInitialization() { }

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected T GetHostItem<T>(Type type, string name) =>
            name == "Application" ? (T)(object)application : throw new ArgumentException("no host item " + name);

        protected virtual RibbonBase[] CreateRibbonObjects() => new RibbonBase[0];

        public RibbonBase[] load_addin(Microsoft.Office.Interop.Outlook.Application application)
        {
            this.application = application;
            Initialize();
            RibbonBase[] ribbons = CreateRibbonObjects();
            FinishInitialization();
            Startup?.Invoke(this, EventArgs.Empty);
            return ribbons;
        }

        public void unload_addin() => OnShutdown();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public abstract class RibbonBase
    {
        // The buttons the host shows.
        public List<RibbonButton> Items { get; } = new();
    }

    public class RibbonControlEventArgs : EventArgs { }

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public class RibbonButton
    {
        public string Label { get; set; }
        public bool Enabled { get; set; } = true;
        public event RibbonControlEventHandler Click;

        public void PerformClick()
        {
            if (Enabled)
                Click?.Invoke(this, new RibbonControlEventArgs());
        }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int number) { }
    }
}

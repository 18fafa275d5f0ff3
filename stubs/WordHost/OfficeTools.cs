// Stand-in for the VSTO runtime (Microsoft.Office.Tools): add-in base, custom task panes and the factory Word hands the add-in.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Application = Microsoft.Office.Interop.Word.Application;
using Window = Microsoft.Office.Interop.Word.Window;

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// The class the host creates for an add-in: Initialize, FinishInitialization (Startup), then the ribbons.
    /// </summary>
    public abstract class AddInBase
    {
        private readonly Word.ApplicationFactory factory;

        protected AddInBase(Word.ApplicationFactory factory, IServiceProvider serviceProvider)
        {
            this.factory = factory;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual IRibbonExtension[] CreateRibbonObjects()
        {
            return new IRibbonExtension[0];
        }

        /// <summary>
        /// Both arguments are ignored, and the host's Application comes back whatever T is. VSTO
        /// instead looks the host item up through the host by its type and cookie.
        /// </summary>
        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)(object)factory.Application;
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        internal IRibbonExtension[] Load()
        {
            Initialize();
            FinishInitialization();
            return CreateRibbonObjects();
        }

        internal void Unload()
        {
            OnShutdown();
        }
    }

    public class CustomTaskPane
    {
        private bool visible;

        internal CustomTaskPane(UserControl control, string title, Window window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; private set; }

        public string Title { get; private set; }

        public object Window { get; private set; }

        public int Width { get; set; }

        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value)
                {
                    return;
                }
                visible = value;
                ((Window)Window).Frame.ShowTaskPane(this, value);
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
    }

    public class CustomTaskPaneCollection
    {
        private readonly Application application;
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection(Application application)
        {
            this.application = application;
        }

        public int Count
        {
            get { return panes.Count; }
        }

        public CustomTaskPane this[int index]
        {
            get { return panes[index]; }
        }

        /// <summary>
        /// Makes a hidden pane in the active window.
        /// </summary>
        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title, application.ActiveWindow);
            panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane pane)
        {
            if (!panes.Remove(pane))
            {
                return false;
            }
            ((Window)pane.Window).Frame.ShowTaskPane(pane, false);
            pane.Control.Dispose();
            return true;
        }

        public void RemoveAt(int index)
        {
            Remove(panes[index]);
        }
    }
}

namespace Microsoft.Office.Tools.Word
{
    /// <summary>
    /// What the host hands the add-in: its Application, the ribbon factory and task pane collections.
    /// </summary>
    public class ApplicationFactory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        internal ApplicationFactory(Application application)
        {
            Application = application;
        }

        internal Application Application { get; private set; }

        public RibbonFactory GetRibbonFactory()
        {
            return ribbonFactory;
        }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection()
        {
            return new CustomTaskPaneCollection(Application);
        }
    }
}

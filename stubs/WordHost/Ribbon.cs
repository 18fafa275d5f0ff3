// Stand-in for Microsoft.Office.Tools.Ribbon (VSTO): the ribbon model the add-in builds; HostForm draws it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControlEventArgs(RibbonControl control)
        {
            Control = control;
        }

        public RibbonControl Control { get; private set; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    public interface IRibbonExtension
    {
    }

    /// <summary>
    /// Creates the ribbon's parts and keeps the ribbons made with it, as RibbonCollectionBase finds them.
    /// </summary>
    public class RibbonFactory
    {
        internal readonly List<RibbonBase> Ribbons = new List<RibbonBase>();

        public RibbonTab CreateRibbonTab() { return new RibbonTab(); }

        public RibbonGroup CreateRibbonGroup() { return new RibbonGroup(); }

        public RibbonButton CreateRibbonButton() { return new RibbonButton(); }

        public RibbonGallery CreateRibbonGallery() { return new RibbonGallery(); }
    }

    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory factory;

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            this.factory = factory;
        }

        protected T GetRibbon<T>() where T : RibbonBase
        {
            return factory.Ribbons.OfType<T>().FirstOrDefault();
        }
    }

    public class RibbonBase : Component, IRibbonExtension
    {
        public RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            Tabs = new List<RibbonTab>();
            factory.Ribbons.Add(this);
        }

        public RibbonFactory Factory { get; private set; }

        public string Name { get; set; }

        public string RibbonType { get; set; }

        public IList<RibbonTab> Tabs { get; private set; }

        /// <summary>
        /// These do nothing here, so nothing is held back between SuspendLayout and ResumeLayout.
        /// In VSTO they pause and resume the ribbon's layout logic.
        /// </summary>
        public void SuspendLayout() { }

        public void ResumeLayout(bool performLayout) { }

        public void PerformLayout() { }
    }

    /// <summary>
    /// What all ribbon parts share; Changed tells the host to draw the part again.
    /// </summary>
    public abstract class RibbonComponent
    {
        private string label;
        private bool enabled = true;
        private bool visible = true;

        public string Name { get; set; }

        public string Label { get { return label; } set { label = value; OnChanged(); } }

        public bool Enabled { get { return enabled; } set { enabled = value; OnChanged(); } }

        public bool Visible { get { return visible; } set { visible = value; OnChanged(); } }

        internal event EventHandler Changed;

        /// <summary>
        /// These are empty here as on RibbonBase, so each Label, Enabled or Visible change raises
        /// Changed at once, even between SuspendLayout and ResumeLayout. VSTO holds layout back
        /// until ResumeLayout.
        /// </summary>
        public void SuspendLayout() { }

        public void ResumeLayout(bool performLayout) { }

        public void PerformLayout() { }

        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class RibbonTab : RibbonComponent
    {
        internal RibbonTab()
        {
            Groups = new List<RibbonGroup>();
        }

        public IList<RibbonGroup> Groups { get; private set; }
    }

    public class RibbonGroup : RibbonComponent
    {
        internal RibbonGroup()
        {
            Items = new List<RibbonControl>();
        }

        public IList<RibbonControl> Items { get; private set; }
    }

    public abstract class RibbonControl : RibbonComponent
    {
        public RibbonControlSize ControlSize { get; set; }

        public Image Image { get; set; }

        public string OfficeImageId { get; set; }

        public bool ShowImage { get; set; }
    }

    public class RibbonButton : RibbonControl
    {
        internal RibbonButton()
        {
        }

        public event RibbonControlEventHandler Click;

        internal void PerformClick()
        {
            Click?.Invoke(this, new RibbonControlEventArgs(this));
        }
    }

    public class RibbonGallery : RibbonControl
    {
        internal RibbonGallery()
        {
            Buttons = new List<RibbonButton>();
        }

        public IList<RibbonButton> Buttons { get; private set; }

        /// <summary>
        /// Raised with the gallery's clicked button as sender.
        /// </summary>
        public event RibbonControlEventHandler ButtonClick;

        internal void PerformButtonClick(RibbonButton button)
        {
            ButtonClick?.Invoke(button, new RibbonControlEventArgs(this));
        }
    }
}

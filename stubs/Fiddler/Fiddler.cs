// Stand-in for Fiddler Classic (Fiddler.exe), the host program that loads this extension and
// can't be had here. It holds only the members that src/Main.cs calls, so the extension builds
// and its script generation can be tested; it captures no traffic and proxies nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Fiddler
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class RequiredVersionAttribute : Attribute
    {
        public RequiredVersionAttribute(string version) { }
    }

    public interface IFiddlerExtension
    {
        void OnLoad();
        void OnBeforeUnload();
    }

    public class HTTPHeaderItem
    {
        public string Name;
        public string Value;
    }

    public class HTTPRequestHeaders : IEnumerable<HTTPHeaderItem>
    {
        readonly List<HTTPHeaderItem> items = new List<HTTPHeaderItem>();

        public void Add(string name, string value) => items.Add(new HTTPHeaderItem { Name = name, Value = value });
        public IEnumerator<HTTPHeaderItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Session
    {
        public readonly byte[] requestBodyBytes;

        public Session(string method, string fullUrl, HTTPRequestHeaders headers, byte[] requestBodyBytes)
        {
            RequestMethod = method;
            this.fullUrl = fullUrl;
            RequestHeaders = headers;
            this.requestBodyBytes = requestBodyBytes;
        }
        public string RequestMethod { get; }
        public string fullUrl { get; }
        public HTTPRequestHeaders RequestHeaders { get; }
        public string GetRequestBodyAsString() => Encoding.UTF8.GetString(requestBodyBytes);
    }

    /// <summary>The main window: the session list on the left, the view tabs filling the rest.</summary>
    public class Viewer : Form
    {
        public TabControl tabsViews = new TabControl { Dock = DockStyle.Fill };
        public ListView lvSessions = new ListView { Dock = DockStyle.Left, Width = 300, View = View.List };

        public Viewer()
        {
            Width = 1000;
            Height = 700;
            // The fill control is added first, so it is laid out last and takes the space left.
            Controls.Add(tabsViews);
            Controls.Add(lvSessions);
        }
        public Session[] GetSelectedSessions() =>
            lvSessions.SelectedItems.Cast<ListViewItem>().Select(item => (Session)item.Tag).ToArray();
    }

    public static class FiddlerApplication
    {
        public static Viewer UI;
    }
}

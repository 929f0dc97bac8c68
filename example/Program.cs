/*
 * Builds a Viewer window, registers it as FiddlerApplication.UI, lists a GET with a query string
 * and a URL-encoded form POST in its session list, then loads the FiddlerPython extension and runs
 * the window until it closes, unloading the extension on close.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Fiddler;

// Plays Fiddler's part: loads the extension into the stand-in viewer with two captured sessions.
static class Program
{
    [STAThread]
    static void Main()
    {
        Viewer viewer = new Viewer();
        // Assigned before the extension is created and loaded, so anything it reads from
        // FiddlerApplication.UI while loading already sees this window.
        FiddlerApplication.UI = viewer;

        HTTPRequestHeaders getHeaders = new HTTPRequestHeaders();
        getHeaders.Add("Host", "www.example.com");
        getHeaders.Add("Accept", "text/html");
        Session get = new Session("GET", "http://www.example.com/search?q=fiddler&page=2", getHeaders, new byte[0]);

        HTTPRequestHeaders postHeaders = new HTTPRequestHeaders();
        postHeaders.Add("Host", "www.example.com");
        postHeaders.Add("Content-Type", "application/x-www-form-urlencoded");
        Session post = new Session("POST", "http://www.example.com/login", postHeaders, Encoding.UTF8.GetBytes("user=John+Doe&city=S%C3%A3o%20Paulo"));

        foreach (Session session in new[] { get, post })
        {
            // Viewer.GetSelectedSessions casts Tag back to Session to build its result.
            viewer.lvSessions.Items.Add(new ListViewItem(session.RequestMethod + " " + session.fullUrl) { Tag = session });
        }

        FiddlerPython.Main extension = new FiddlerPython.Main();
        extension.OnLoad();
        // Subscribed before Application.Run, which blocks until the window closes.
        viewer.FormClosed += (s, e) => extension.OnBeforeUnload();
        Application.Run(viewer);
    }
}

/*
 * Turns the first selected GET or POST session in Fiddler's session list into a Python requests
 * script and shows it in a "Python" tab whenever the user types 'a' there. Main builds that tab
 * around the WPF editor control and gives the host to a static MakeScript, which it creates in
 * OnLoad and KeyPress then uses. SessionToCode splits the URL from its query and reads the body.
 * CodeTemplate then joins the header, param, json and data or file fragments built by the make*
 * helpers into one script. Multipart bodies travel as ISO-8859-1 strings so their bytes survive,
 * and a file part is written to "temp" for the script to open.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web;
using Fiddler;

[assembly: Fiddler.RequiredVersion("2.3.0.0")]

namespace FiddlerPython
{
    public class Main : IFiddlerExtension
    {
        static MakeScript makeScript;
        TabPage page;
        UserControl1 uc;
        System.Windows.Forms.Integration.ElementHost element;
        public void OnLoad()
        {
            page = new TabPage("Python");
            page.ImageIndex = 8;
	        uc = new UserControl1();

            // ElementHost lets a WinForms tab page hold the WPF UserControl1, and MakeScript later
            // reaches the editor through its Child.
            element = new System.Windows.Forms.Integration.ElementHost();
            element.Child = uc;
            element.Dock = DockStyle.Fill;
            page.Controls.Add(element);
            makeScript = new MakeScript(element);
            
            FiddlerApplication.UI.tabsViews.TabPages.Add(page);
            FiddlerApplication.UI.lvSessions.KeyPress += new KeyPressEventHandler(KeyPress);
        }
        public void KeyPress(object s, KeyPressEventArgs e)
        {
            // KeyChar is case-sensitive, so Shift+A gives 'A' and does nothing.
            if (e.KeyChar == 'a')
            {
                Session[] oSelectedSessions = FiddlerApplication.UI.GetSelectedSessions();
                if (oSelectedSessions.Length > 0)
                {
                    // Only the first selected session is used, and the tab is brought forward only
                    // when SessionToCode returns true, meaning only for GET or POST.
                    if (makeScript.SessionToCode(oSelectedSessions[0])) {
                        FiddlerApplication.UI.tabsViews.SelectTab(FiddlerApplication.UI.tabsViews.TabPages.IndexOf(page));
                    }
                }
            }
        }
        public void OnBeforeUnload()
        {
        }
    }

    class MakeScript
    {
        System.Windows.Forms.Integration.ElementHost element;
        /// <summary>
        /// ISO-8859-1 maps each byte 0-255 to the char with the same code and back, so body bytes
        /// round-trip through a string unchanged.
        /// </summary>
        static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        public MakeScript() { }
        public MakeScript(System.Windows.Forms.Integration.ElementHost element)
        {
            this.element = element;
        }
        
        /// <summary>
        /// Makes text safe inside a single-quoted Python literal, one char at a time. For example
        /// a'b plus a newline becomes a\'b\n, and a tab becomes \x09. Non-ASCII chars pass through,
        /// which the script's utf-8 coding line allows.
        /// </summary>
        private static string escapePy(string value)
        {
            if (value == null) return "";
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '\'') sb.Append("\\'");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c < 0x20 || c == 0x7f) sb.Append("\\x").Append(((int)c).ToString("x2"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
        public bool isJSON(string bodies)
        {
            // Only the first and last chars are checked, so "{x}" counts as JSON and " {}" with a
            // leading space does not. An empty string would throw here, so callers must reject it
            // first.
            if (bodies[0] == '{' && bodies[bodies.Length-1] == '}') return true;
            if (bodies[0] == '[' && bodies[bodies.Length - 1] == ']') return true;
            return false;
        }
        public string getBoundary(HTTPRequestHeaders headers)
        {
            try
            {
                // The header name match is case-sensitive, and the search stops at the first
                // Content-Type header.
                foreach (HTTPHeaderItem header in headers)
                {
                    if (header.Name == "Content-Type")
                    {
                        // For "multipart/form-data; boundary=XYZ" this returns "XYZ". A
                        // Content-Type without "boundary=" makes index 1 throw, and the catch
                        // turns that into null.
                        String[] splitData = header.Value.Split(new string[] { "boundary=" }, StringSplitOptions.None);
                        return splitData[1];
                    }
                }
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Renders the headers as a Python dict literal, one entry per line with a trailing comma,
        /// which Python accepts. A multipart Content-Type is left out, so requests writes its own
        /// with the boundary it uses.
        /// </summary>
        public string makeHeader(HTTPRequestHeaders headers)
        {
            string header = "{";
            try
            {
                foreach (HTTPHeaderItem h in headers)
                {
                    // getBoundary rescans all headers for each entry, and only a Content-Type that
                    // carries a boundary is dropped.
                    if (h.Name == "Content-Type" && getBoundary(headers) != null) continue;
                    header += "\n    '" + escapePy(h.Name) + "': '" + escapePy(h.Value) + "',";
                }
            }
            catch { }
            header += "\n}";
            return header;
        }
        /// <summary>
        /// A null collection throws on enumeration and the catch leaves an empty dict, so a URL
        /// without a query still yields valid code. A name given several times gets the list of its
        /// values, which requests sends as repeated parameters.
        /// </summary>
        public string makeParam(NameValueCollection queries)
        {
            string param = "{";
            try
            {
                foreach (string q in queries)
                {
                    // ParseQueryString has already URL-decoded the values, so "?a=1&a=2" becomes
                    // 'a': ['1', '2'] and "?b=x" becomes 'b': 'x'.
                    string[] values = Array.ConvertAll(queries.GetValues(q), escapePy);
                    string v = values.Length > 1 ? "['" + String.Join("', '", values) + "']" : "'" + values[0] + "'";
                    param += "\n    '" + escapePy(q) + "': " + v + ",";
                }
            }
            catch { }
            param += "\n}";
            return param;
        }
        /// <summary>
        /// A body that looks like JSON is embedded as a json.loads call on the escaped string;
        /// anything else, including null or empty, becomes None, so requests sends no JSON body.
        /// </summary>
        public string makeJson(string bodies)
        {
            string json;
            if (bodies != null && bodies != "" && isJSON(bodies))
            {
                // The escaped JSON text becomes a Python string that json.loads turns back into
                // objects when the script runs.
                json = "json.loads('" + escapePy(bodies) + "')";
            }
            else {
                json = "None";
            }
            return json;
        }
        /// <summary>
        /// Splits a form body on &amp; and =. A pair without '=' is skipped, so a body that is not a
        /// form leaves an empty dict. Keys and values are URL-decoded, since requests encodes the
        /// dict again.
        /// </summary>
        public string makeData(string bodies)
        {
            string data = "{";
            try
            {
                string[] datas = bodies.Split('&');
                foreach (string d in datas)
                {
                    String[] keyvalue = d.Split('=');
                    if (keyvalue.Length < 2) continue;
                    // UrlDecode also turns '+' into a space, so "y=a+b%21" yields 'y': 'a b!'.
                    String key = HttpUtility.UrlDecode(keyvalue[0]);
                    String value = HttpUtility.UrlDecode(keyvalue[1]);
                    data += "\n    '" + escapePy(key) + "': '" + escapePy(value) + "',";
                }
            }
            catch { }
            data += "\n}";
            return data;
        }
        /// <summary>
        /// Drops the part headers before the first blank line and the CRLF that ends the part before
        /// the next boundary, returning the content as it was sent.
        /// </summary>
        public string parseContents(String file)
        {
            // Rejoining every piece after the first restores any blank lines inside the content. A
            // part with no blank line splits into one piece and gives "".
            String[] spliteds = file.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
            string value = String.Join("\r\n\r\n", spliteds, 1, spliteds.Length - 1);
            if (value.EndsWith("\r\n"))
            {
                value = value.Substring(0, value.Length - 2);
            }
            return value;
        }
        /// <summary>
        /// Parses a multipart body, read one char per byte (ISO-8859-1), split on "--" plus the
        /// boundary. File parts write their bytes unchanged to "temp", which the generated script
        /// opens; other parts are decoded as UTF-8 and become dict entries. When
        /// several file parts exist, only the last one's names are kept and it alone overwrites
        /// "temp". Returns null when there is no boundary.
        /// </summary>
        public NameValueCollection makeFile(HTTPRequestHeaders headers, string bodies)
        {
            string seperator = getBoundary(headers);

            string fileName = "";
            string realName = "";
            String contents = "";
            if (seperator != null)
            {
                string data = "{";

                seperator = "--" + seperator;
                try
                {
                    // The first piece is the text before the first boundary, usually empty. The
                    // last piece is the "--" that closes the body. It has no name=" and throws,
                    // and the catch absorbs this after the real parts are handled.
                    string[] splitData = bodies.Split(new string[] { seperator }, StringSplitOptions.None);
                    foreach(string part in splitData)
                    {
                        // The chars are turned back into the raw bytes and then decoded as UTF-8,
                        // so text fields with non-ASCII characters read correctly. File parts use
                        // the raw part instead.
                        string file = Encoding.UTF8.GetString(latin1.GetBytes(part));
                        if(file == "")
                        {
                            continue;
                        }
                        if (file.Contains("filename="))
                        {
                            // "filename=\"" also contains "name=\"", so this relies on name=
                            // coming before filename= in the part's Content-Disposition.
                            fileName = file.Split(new string[] { "name=\"" }, StringSplitOptions.None)[1];
                            fileName = fileName.Split('"')[0];
                            realName = file.Split(new string[] { "filename=\"" }, StringSplitOptions.None)[1];
                            realName = realName.Split('"')[0];
                            contents = parseContents(part);
                            // Writing with ISO-8859-1 turns each char back into its byte, so
                            // "temp" holds the uploaded bytes. The path is relative to the process
                            // working directory.
                            File.WriteAllText("temp", contents, latin1);
                        }
                        else
                        {
                            string key = file.Split(new string[] { "name=\"" }, StringSplitOptions.None)[1];
                            key = key.Split('"')[0];

                            string value = parseContents(file);
                            data += "\n    '" + escapePy(key) + "': '" + escapePy(value) + "',";
                        }   
                    }
                }
                catch { }
                data += "\n}";

                // fileName and realName stay "" when no part had a filename.
                NameValueCollection res = new NameValueCollection();
                res.Set("filename", fileName);
                res.Set("realname", realName);
                res.Set("data", data);
                return res;
            }
            else
            {
                return null;
            }
        }
        public String CodeTemplate(String method, String url, HTTPRequestHeaders headers, NameValueCollection queries, String bodies)
        {
            String header = makeHeader(headers);
            String param = makeParam(queries);
            String json = makeJson(bodies);
            String fileName = "";
            String realName = "";
            String data = "";

            // Whenever makeFile finds a boundary, its data starts with "{" and so is never "". The
            // form parsing below therefore runs only for non-multipart bodies.
            NameValueCollection file = makeFile(headers, bodies);

            if (file != null)
            {
                fileName = file.Get("filename");
                realName = file.Get("realname");
                data = file.Get("data");
            }
            if (data == "")
            {
                data = makeData(bodies);
            }

            // The method is lowercased into the Session method name, so POST calls s.post. send
            // reads the global json. requests encodes that json only when data is empty, so a JSON
            // body is used only when the form dict is empty. Traffic goes through the proxy at
            // localhost:8888 with certificate checks off and their warnings silenced.
            String code = @"#coding: utf-8

import json
import requests


requests.packages.urllib3.disable_warnings()

s = requests.Session()

def send(url, headers, params, data, files):
    proxies = {
        'http': 'http://localhost:8888',
        'https': 'http://localhost:8888'
    }
    r = s." + method.ToLower() + @"(url, headers=headers, proxies=proxies, verify=False, params=params, data=data, json=json, files=files)
    return r

url = '" + escapePy(url)  + @"'
headers = " + header + @"

params = " + param + @"

data = " + data + @"

json = " + json + @"
";
            // A non-empty fileName means a file part was found and "temp" was written for it.
            if(fileName != "")
            {
                // The script opens the same relative "temp" that makeFile wrote, so it must run
                // from the same working directory. Running it from the Python tab keeps it in this
                // process.
                string filecode = @"
file = open('temp', 'rb')
files = {'" + escapePy(fileName) + "': ('" + escapePy(realName) + @"', file)}

r = send(url, headers, params, data, files)

print(r.text)";
                code += filecode;
            }
            else {
                code += @"
r = send(url, headers, params, data, None)

print(r.text)";
            }
            
            return code;
        }
        public void getMethod(string url, HTTPRequestHeaders headers, NameValueCollection queries)
        {
            // A null body gives json None and an empty data dict.
            String code = CodeTemplate("GET", url, headers, queries, null);
            (element.Child as UserControl1).CodeBox.Text = code;
        }
        public void postMethod(string url, HTTPRequestHeaders headers, NameValueCollection queries, string requestBody)
        {
            String code = CodeTemplate("POST", url, headers, queries, requestBody);
            
            (element.Child as UserControl1).CodeBox.Text = code;
        }
        public NameValueCollection parseQuery(String fullUrl, int queryIdx)
        {
            NameValueCollection result = null;
            if (queryIdx != -1)
            {
                String queryString = fullUrl.Substring(queryIdx + 1);
                result = HttpUtility.ParseQueryString(queryString);
            }
            return result;
        }
        public bool SessionToCode(Session session)
        {
            string method = session.RequestMethod;
            string fullUrl = session.fullUrl;
            string url = fullUrl;
            HTTPRequestHeaders headers = session.RequestHeaders;

            int queryIdx = fullUrl.IndexOf('?');
            NameValueCollection queries = parseQuery(fullUrl, queryIdx);
            if(queries != null)
            {
                // The query is cut from the URL only when one was found, because it goes to params
                // instead.
                url = fullUrl.Substring(0, queryIdx);
            }

            if (method == "GET")
            {
                getMethod(url, headers, queries);
                return true;
            }
            else if (method == "POST")
            {
                // A multipart body is read byte for byte as ISO-8859-1 so makeFile can restore the
                // file bytes. Any other body is decoded to text by Fiddler.
                string requestBody = getBoundary(headers) != null ? latin1.GetString(session.requestBodyBytes) : session.GetRequestBodyAsString();
                postMethod(url, headers, queries, requestBody);
                return true;
            }
            // Other methods produce no code, and the caller then leaves the tab alone.
            return false;
        }
    }
}

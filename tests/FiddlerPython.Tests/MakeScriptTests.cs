/*
 * Tests MakeScript's Python script generation with xUnit. The Script helper repeats the URL split
 * that SessionToCode does before generating: it gives parseQuery the URL and the index of '?',
 * cuts the URL at '?' only when a collection comes back, then calls CodeTemplate. The facts then
 * assert fragments of the script for query parameters and for JSON, form and multipart bodies. The
 * multipart fact also expects a file named temp that holds the raw upload bytes. Smaller facts
 * call makeData, getBoundary and makeHeader directly, and one checks what SessionToCode returns
 * for a PUT.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Fiddler;
using FiddlerPython;
using Xunit;

public class MakeScriptTests
{
    static HTTPRequestHeaders Headers(params string[] nameValues)
    {
        HTTPRequestHeaders headers = new HTTPRequestHeaders();
        // Arguments alternate name and value, and every caller passes an even count.
        for (int i = 0; i < nameValues.Length; i += 2) headers.Add(nameValues[i], nameValues[i + 1]);
        return headers;
    }

    // The steps SessionToCode takes before it writes the script to the editor.
    static string Script(string method, string fullUrl, HTTPRequestHeaders headers, string body)
    {
        MakeScript makeScript = new MakeScript();
        // IndexOf gives -1 when there is no '?', and a URL without a query then passes through
        // whole.
        int queryIdx = fullUrl.IndexOf('?');
        NameValueCollection queries = makeScript.parseQuery(fullUrl, queryIdx);
        string url = queries != null ? fullUrl.Substring(0, queryIdx) : fullUrl;
        return makeScript.CodeTemplate(method, url, headers, queries, body);
    }

    [Fact]
    public void GetWithQuery()
    {
        // The query's %20 must come back as a space in params, and url must lose its query string.
        string code = Script("GET", "http://example.test/search?q=a%20b&page=2", Headers("Host", "example.test", "Accept", "*/*"), null);

        Assert.Contains("url = 'http://example.test/search'\n", code);
        Assert.Contains("params = {\n    'q': 'a b',\n    'page': '2',\n}", code);
        Assert.Contains("headers = {\n    'Host': 'example.test',\n    'Accept': '*/*',\n}", code);
        Assert.Contains("s.get(", code);
        Assert.Contains("send(url, headers, params, data, None)", code);
        Assert.Contains("json = None\n", code);
    }

    [Fact]
    public void PostWithJsonBody()
    {
        // The body is {"name": "it's", "path": "C:\\tmp"}. In the single-quoted Python literal,
        // the apostrophe becomes \' and each of the two backslashes is doubled, giving four.
        string code = Script("POST", "http://example.test/api", Headers("Content-Type", "application/json"), "{\"name\": \"it's\", \"path\": \"C:\\\\tmp\"}");

        Assert.Contains("json = json.loads('{\"name\": \"it\\'s\", \"path\": \"C:\\\\\\\\tmp\"}')", code);
        Assert.Contains("data = {\n}", code);
        Assert.Contains("s.post(", code);
    }

    [Fact]
    public void PostWithFormBody()
    {
        // Both + and %20 decode to spaces, and %C3%A3 decodes to ã. %27 decodes to an apostrophe,
        // which is then escaped as \' inside the quoted value.
        string code = Script("POST", "http://example.test/form", Headers("Content-Type", "application/x-www-form-urlencoded"), "name=John+Doe&city=S%C3%A3o%20Paulo&q=it%27s");

        Assert.Contains("data = {\n    'name': 'John Doe',\n    'city': 'São Paulo',\n    'q': 'it\\'s',\n}", code);
        Assert.Contains("json = None\n", code);
    }

    [Fact]
    public void PostWithMultipartBody()
    {
        // Raw upload content; the temp file must hold exactly these bytes.
        byte[] content = { (byte)'a', 0x0d, 0x0a, 0x0d, 0x0a, 0xff, 0x00, 0xc3, 0x28 };
        byte[] bytes = Encoding.UTF8.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nit's São\r\n"
            + "--XyZ\r\nContent-Disposition: form-data; name=\"upload\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\n")
            .Concat(content).Concat(Encoding.UTF8.GetBytes("\r\n--XyZ--\r\n")).ToArray();
        // SessionToCode reads a multipart body one char per byte.
        string code = Script("POST", "http://example.test/upload", Headers("Host", "example.test", "Content-Type", "multipart/form-data; boundary=XyZ"), Encoding.Latin1.GetString(bytes));

        Assert.Equal(content, File.ReadAllBytes("temp"));
        Assert.Contains("files = {'upload': ('a.txt', file)}", code);
        // The note part, read in as Latin-1 chars, must come out as the UTF-8 text 'São'.
        Assert.Contains("data = {\n    'note': 'it\\'s São',\n}", code);
        // Host stays in the headers dict, while the multipart Content-Type is expected to be
        // absent.
        Assert.Contains("headers = {\n    'Host': 'example.test',\n}", code);
        Assert.Contains("send(url, headers, params, data, files)", code);
    }

    [Fact]
    public void FormDataSkipsPairWithoutEquals()
    {
        // The pair flag has no '=' and is dropped, and the remaining pairs keep their order.
        Assert.Equal("{\n    'a': '1',\n    'b': '2',\n}", new MakeScript().makeData("a=1&flag&b=2"));
    }

    [Fact]
    public void OtherMethodIsNotConverted()
    {
        Session session = new Session("PUT", "http://example.test/item?id=1", Headers(), Encoding.UTF8.GetBytes("x"));

        // A PUT makes SessionToCode return false.
        Assert.False(new MakeScript().SessionToCode(session));
    }

    [Fact]
    public void GetBoundaryReadsContentType()
    {
        MakeScript makeScript = new MakeScript();

        // A multipart Content-Type without boundary= gives null, and so do headers with no
        // Content-Type.
        Assert.Null(makeScript.getBoundary(Headers("Content-Type", "multipart/form-data")));
        Assert.Null(makeScript.getBoundary(Headers("Host", "example.test")));
        Assert.Equal("XyZ", makeScript.getBoundary(Headers("Content-Type", "multipart/form-data; boundary=XyZ")));
    }

    [Fact]
    public void ControlCharacterIsEscaped()
    {
        // Tab and DEL are written as two-digit hex escapes.
        Assert.Contains("'X-Tab': 'a\\x09b\\x7f'", new MakeScript().makeHeader(Headers("X-Tab", "a\tb\x7f")));
    }
}

/*
 * Boots one ASP.NET application domain over a temporary copy of the site and gives tests two ways
 * into it. Run marshals a delegate into that domain and invokes it inside a synthetic HttpContext
 * built by Http. Get and Post push a whole request through HttpRuntime, using a Worker that
 * captures the status, headers and body into a serializable Response. The Host property creates
 * the host lazily under a lock, so the first call of either kind pays for copying the site and a
 * warm-up request. Http keeps the user and session in static fields of the host domain, so Begin
 * must come before Request and Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test harness: an ASP.NET host (ApplicationHost) on a throwaway copy of the web root with a fresh
/// database, created once per test run. Test bodies are non-capturing lambdas that run inside that
/// host's domain, inside a request of the given user (null: anonymous), through the first commit's code.
/// </summary>
public static class Web
{
    /// <summary>
    /// Proxy to the Runner living in the host domain; stays null until the first access of Host.
    /// </summary>
    private static Runner runner;

    /// <summary>
    /// Set by Start, so it is only valid after Host has been touched once; that is why callers run
    /// an empty Run before using it.
    /// </summary>
    public static string Root { get; private set; }

    private static Runner Host
    {
        get
        {
            // Locking on the type serializes lazy creation, so two first callers cannot both copy
            // the site and create two hosts.
            lock (typeof(Web))
            {
                if (runner == null)
                    Start();
                return runner;
            }
        }
    }

    private static void Start()
    {
        // CodeBase is a file URI; going through Uri gives the local directory of the test
        // binaries, which are later copied into the site's bin.
        string bin = Path.GetDirectoryName(new Uri(typeof(Web).Assembly.CodeBase).LocalPath);
        string src = bin;
        // Walks up from the binary directory to the folder holding ims.sln; the site lives in its
        // imsweb subfolder.
        while (!File.Exists(Path.Combine(src, "ims.sln")))
            src = Path.GetDirectoryName(src);
        src = Path.Combine(src, "imsweb");
        // A new GUID per run gives each test run its own root, so files left by an earlier run are
        // not picked up.
        Root = Path.Combine(Path.GetTempPath(), "ims-test-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // rel is the path relative to src, e.g. src plus "/a/b.aspx" gives "a/b.aspx"; the +1
            // skips the separator.
            string rel = file.Substring(src.Length + 1);
            // Build output, sources, SQLite databases, uploads, thumbnails and temp folders are
            // left out, so the copy starts without a database file and with empty upload areas.
            if (rel.StartsWith("bin/") || rel.StartsWith("obj/") || rel.StartsWith("src/") || rel.EndsWith(".sqlite")
                || rel.StartsWith("Upload") || rel.StartsWith("Thumbs/") || rel.StartsWith("Temp/") || rel.StartsWith("App_Data/Temp/"))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, rel)));
            File.Copy(file, Path.Combine(Root, rel));
        }
        // Recreates the skipped folders empty, since the site writes into them at run time.
        foreach (string dir in new[] { "bin", "App_Data/Temp", "Temp", "Thumbs", "UploadFiles/SQLite", "UploadPicts/SQLite" })
            Directory.CreateDirectory(Path.Combine(Root, dir));
        // The test binaries go into bin, because CreateApplicationHost must be able to load
        // Runner's assembly in the new domain.
        foreach (string file in Directory.GetFiles(bin))
            File.Copy(file, Path.Combine(Root, "bin", Path.GetFileName(file)));
        // Returns a proxy; Runner derives from MarshalByRefObject, so calls on it run in the host
        // domain.
        runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", Root);
        // A warm-up request compiles and starts the application before any test body runs.
        runner.Process("login.aspx", null, null, null, null);
    }

    /// <summary>Runs body in a request of user; an exception inside fails the test with its text.</summary>
    public static void Run(string user, Action body)
    {
        Invoke(user, body);
    }

    public static T Run<T>(string user, Func<T> body)
    {
        return (T)Invoke(user, body);
    }

    /// <summary>
    /// The host reports failures as text through the out parameter, so only a string crosses the
    /// domain boundary; the text is rethrown here as a plain Exception.
    /// </summary>
    private static object Invoke(string user, Delegate body)
    {
        string error;
        object result = Host.Run(user, body, out error);
        if (error != null)
            throw new Exception(error);
        return result;
    }

    /// <summary>A whole request through the ASP.NET pipeline (pages, modules, handlers).</summary>
    public static Response Get(string url, string cookie = null, string referer = null, string postData = null)
    {
        // A non-null postData makes Worker choose POST, and it is sent as a URL-encoded form.
        return Host.Process(url, cookie, referer, postData == null ? null : Encoding.UTF8.GetBytes(postData), "application/x-www-form-urlencoded");
    }

    public static Response Post(string url, byte[] body, string contentType, string cookie = null)
    {
        return Host.Process(url, cookie, null, body, contentType);
    }

    /// <summary>Signs in through login.aspx and returns the cookies to send with later requests.</summary>
    public static string Login(string user, string password)
    {
        // The form is fetched first, because the postback must echo its __VIEWSTATE and
        // __EVENTVALIDATION values to be accepted.
        Response form = Get("login.aspx");
        // Takes a hidden input's value by its id from the form HTML and URL-encodes it; a missing
        // field gives an empty string.
        Func<string, string> hidden = name => HttpUtility.UrlEncode(System.Text.RegularExpressions.Regex.Match(form.Text, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
        // The user name is sent unencoded, so it must not contain characters reserved in forms;
        // LoginButton=x makes the button's click event fire.
        Response r = Get("login.aspx", null, null, "__VIEWSTATE=" + hidden("__VIEWSTATE") + "&__EVENTVALIDATION=" + hidden("__EVENTVALIDATION")
            + "&UserName=" + user + "&Password=" + HttpUtility.UrlEncode(password) + "&LoginButton=x");
        // Worker joins repeated Set-Cookie headers with newlines, and each is cut at its first ';'
        // to keep name=value, e.g. "a=1; path=/" and "b=2; HttpOnly" become "a=1; b=2". With no
        // Set-Cookie the result is an empty string.
        return string.Join("; ", Array.ConvertAll((r.Header("Set-Cookie") ?? "").Split('\n'), c => c.Split(';')[0]));
    }
}

/// <summary>
/// Serializable, so a copy travels back from the host domain to the test's domain.
/// </summary>
[Serializable]
public class Response
{
    public int Status;
    /// <summary>
    /// Keys are case-insensitive, so a lookup works however the runtime spells the header name;
    /// repeated headers share one entry, joined by newlines.
    /// </summary>
    public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public byte[] Body;

    public string Text
    {
        // Decodes the whole body as UTF-8 on every access.
        get { return Encoding.UTF8.GetString(Body); }
    }

    public string Header(string name)
    {
        string v;
        return Headers.TryGetValue(name, out v) ? v : null;
    }
}

/// <summary>Lives in the ASP.NET host's domain.</summary>
public class Runner : MarshalByRefObject
{
    /// <summary>
    /// Returning null gives the proxy an unlimited lease, so the remote object is not released
    /// between tests that run far apart.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    public object Run(string user, Delegate body, out string error)
    {
        error = null;
        try
        {
            // Each call gets a new synthetic request and a new session for the given user.
            Http.Begin("test.aspx", user);
            // DynamicInvoke wraps exceptions from the body in TargetInvocationException, which is
            // unwrapped below so the reported text is the body's own.
            return body.DynamicInvoke();
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            error = e.InnerException.ToString();
        }
        catch (ThreadAbortException e)
        {
            // Response.End or Redirect abort the thread; resetting keeps the host's thread alive
            // and reports the abort as an error.
            Thread.ResetAbort();
            error = e.ToString();
        }
        catch (Exception e)
        {
            error = e.ToString();
        }
        finally
        {
            // Clearing Current stops a later call on this thread from seeing this call's context.
            HttpContext.Current = null;
        }
        return null;
    }

    public Response Process(string url, string cookie, string referer, byte[] body, string contentType)
    {
        // Splits at the first '?' only, e.g. "a.aspx?x=1?y" gives page "a.aspx" and query "x=1?y".
        string[] parts = url.Split(new[] { '?' }, 2);
        Worker wr = new Worker(parts[0].TrimStart('/'), parts.Length > 1 ? parts[1] : "", cookie, referer, body, contentType);
        HttpRuntime.ProcessRequest(wr);
        // Waits for EndOfRequest so the captured response is complete; after at most 60 seconds
        // whatever was captured so far is returned.
        wr.Done.WaitOne(60000);
        return wr.Response;
    }
}

/// <summary>Request contexts inside the host: the user, a session and the captured response.</summary>
public static class Http
{
    /// <summary>
    /// Shared by Begin and later Request calls in the host domain; Request uses whatever Begin
    /// stored last.
    /// </summary>
    private static string user;
    private static HttpSessionStateContainer session;

    /// <summary>A new request of user with a new session; Current is set to it.</summary>
    public static HttpContext Begin(string page, string userName)
    {
        user = userName;
        // Arguments are a new id, empty items, a 20-minute timeout, a new session, cookies,
        // in-process mode and not read-only.
        session = new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
        return Request(page);
    }

    /// <summary>Another request (page with its query string) in the same session.</summary>
    public static HttpContext Request(string pageAndQuery)
    {
        string[] parts = pageAndQuery.Split(new[] { '?' }, 2);
        // No cookie, referer or body, so the request is a GET.
        HttpContext ctx = new HttpContext(new Worker(parts[0], parts.Length > 1 ? parts[1] : "", null, null, null, null));
        // A null user becomes an empty name with an empty authentication type, so the identity is
        // not authenticated.
        ctx.User = new GenericPrincipal(new GenericIdentity(user ?? "", user == null ? "" : "Forms"), new string[0]);
        // Attaches the shared session, so session values persist across Request calls until the
        // next Begin.
        SessionStateUtility.AddHttpSessionStateToContext(ctx, session);
        HttpContext.Current = ctx;
        return ctx;
    }

    /// <summary>Sends the current response and returns it; Response.End is caught here.</summary>
    public static Response Send(Action handler)
    {
        // Read before running handler, because the worker is taken from this context afterwards.
        HttpContext ctx = HttpContext.Current;
        try
        {
            handler();
            // Flush pushes the buffered headers and body through the Worker into its Response.
            ctx.Response.Flush();
        }
        catch (ThreadAbortException)
        {
            // Response.End inside handler throws ThreadAbortException; resetting lets the caller
            // go on and read what was sent.
            Thread.ResetAbort();
        }
        // The context's worker request is the Worker built in Request, which holds the captured
        // output.
        return ((Worker)((IServiceProvider)ctx).GetService(typeof(HttpWorkerRequest))).Response;
    }
}

/// <summary>A worker request that captures the status, headers and bytes of the response.</summary>
public class Worker : SimpleWorkerRequest
{
    private readonly string cookie, referer, contentType;
    private readonly byte[] body;
    private readonly MemoryStream output = new MemoryStream();
    public readonly Response Response = new Response();
    public readonly ManualResetEvent Done = new ManualResetEvent(false);

    /// <summary>
    /// Output goes into Response rather than the StringWriter given to the base, since every send
    /// method is overridden.
    /// </summary>
    public Worker(string page, string query, string cookie, string referer, byte[] body, string contentType)
        : base(page, query, new StringWriter())
    {
        this.cookie = cookie;
        this.referer = referer;
        this.body = body;
        this.contentType = contentType;
        // Defaults of status 200 and an empty body, so a request that sends nothing still yields a
        // usable Response.
        Response.Status = 200;
        Response.Body = new byte[0];
    }

    public override string GetHttpVerbName()
    {
        // The verb follows the body: any body, even an empty one, means POST.
        return body == null ? "GET" : "POST";
    }

    public override string GetKnownRequestHeader(int index)
    {
        switch (index)
        {
            case HeaderCookie: return cookie;
            case HeaderReferer: return referer;
            case HeaderContentType: return contentType;
            // Content-Length is the byte count of the preloaded body, e.g. "12" for a 12-byte
            // form.
            case HeaderContentLength: return body == null ? null : body.Length.ToString();
            default: return base.GetKnownRequestHeader(index);
        }
    }

    public override byte[] GetPreloadedEntityBody()
    {
        return body;
    }

    public override bool IsEntireEntityBodyIsPreloaded()
    {
        // Reporting the whole body as preloaded means the runtime never tries to read more of it
        // from a connection.
        return true;
    }

    public override void SendStatus(int statusCode, string statusDescription)
    {
        Response.Status = statusCode;
    }

    public override void SendKnownResponseHeader(int index, string value)
    {
        AddHeader(GetKnownResponseHeaderName(index), value);
    }

    public override void SendUnknownResponseHeader(string name, string value)
    {
        AddHeader(name, value);
    }

    private void AddHeader(string name, string value)
    {
        string old;
        // Repeated headers are joined with newlines, e.g. two Set-Cookie headers become
        // "a=1\nb=2", which Web.Login splits again.
        Response.Headers[name] = Response.Headers.TryGetValue(name, out old) ? old + "\n" + value : value;
    }

    public override void SendResponseFromMemory(byte[] data, int length)
    {
        output.Write(data, 0, length);
        // The body is copied out after every chunk, so Response.Body is current even if the
        // request never ends.
        Response.Body = output.ToArray();
    }

    public override void SendResponseFromFile(string filename, long offset, long length)
    {
        byte[] data = File.ReadAllBytes(filename);
        // A negative length means the rest of the file from offset.
        if (length < 0)
            length = data.Length - offset;
        output.Write(data, (int)offset, (int)length);
        Response.Body = output.ToArray();
    }

    public override void EndOfRequest()
    {
        // Releases Runner.Process, which waits on this event.
        Done.Set();
    }
}

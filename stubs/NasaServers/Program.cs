// Stand-in for NASA's servers (AVDC, ACDISC OPeNDAP, the NRT archive and the Earthdata sign-in),
// which this machine cannot reach. offline.sh starts it where their host names resolve to
// 127.0.0.1. It serves the folder NASA_SERVERS_DATA, one subfolder per host name, read at request
// time: files as they are, folders as the listing markup each downloader parses.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;

string dataFolder = Environment.GetEnvironmentVariable("NASA_SERVERS_DATA")!;
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(
    Environment.GetEnvironmentVariable("NASA_SERVERS_CERT")!, Environment.GetEnvironmentVariable("NASA_SERVERS_KEY"));
ConcurrentDictionary<string, bool> issuedTokens = new ConcurrentDictionary<string, bool>();

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 80);
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
});
WebApplication app = builder.Build();

app.Run(async context =>
{
    HttpRequest request = context.Request;
    string host = request.Host.Host;
    string path = request.Path.Value ?? "/";

    if (host == "urs.earthdata.nasa.gov")
    {
        if (HttpMethods.IsGet(request.Method) && path == "/home")
        {
            string token = Guid.NewGuid().ToString("N");
            issuedTokens[token] = true;
            // The home page opens a visitor session with a cookie of its own, before any sign-in.
            context.Response.Cookies.Append("urs_visit", token);
            await context.Response.WriteAsync("<form action=\"/login\" method=\"post\">\n" +
                "<input type=\"hidden\" name=\"authenticity_token\" value=\"" + token + "\" />\n</form>\n");
            return;
        }
        if (HttpMethods.IsPost(request.Method) && path == "/login" && request.HasFormContentType)
        {
            IFormCollection form = await request.ReadFormAsync();
            // A sign-in needs a token that /home handed out, a user name and a password.
            if (issuedTokens.TryRemove(form["authenticity_token"].ToString(), out _) &&
                form["username"].ToString() != "" && form["password"].ToString() != "")
            {
                context.Response.Cookies.Append("urs_session", Guid.NewGuid().ToString("N"));
                await context.Response.WriteAsync("Signed in\n");
                return;
            }
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }

    // An OPeNDAP request PATH.ascii?CONSTRAINT is answered with the file PATH.ascii.
    string local = Path.Combine(dataFolder, host, Uri.UnescapeDataString(path).TrimStart('/'));
    if (File.Exists(local))
    {
        await context.Response.SendFileAsync(local);
    }
    else if (Directory.Exists(local))
    {
        await context.Response.WriteAsync(Listing(host, local));
    }
    else
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
    }
});
app.Run();

static string Listing(string host, string folder)
{
    System.Text.StringBuilder html = new System.Text.StringBuilder("<html><body>\n");
    foreach (string entry in Directory.GetFileSystemEntries(folder).Order())
    {
        string name = Path.GetFileName(entry);
        bool isFolder = Directory.Exists(entry);
        if (host == "discnrt1.gesdisc.eosdis.nasa.gov")
        {
            string href = isFolder ? name + "/" : name;
            string icon = isFolder ? "<img src=\"/icons/folder.gif\" alt=\"[DIR]\">" : "<img src=\"/icons/unknown.gif\" alt=\"[   ]\">";
            html.Append("<tr><td valign=\"top\"><a href=\"" + href + "\">" + icon + "</a></td><td><a href=\"" + href + "\">" + href + "</a></td></tr>\n");
        }
        else
        {
            string alt = isFolder ? "[DIR]" : "[   ]";
            string href = isFolder ? name + "/" : name;
            html.Append("<img src=\"/img/" + (isFolder ? "folder" : "text") + ".png\" alt=\"" + alt + "\"> <a href=\"" + href + "\">" + href + "</a>\n");
        }
    }
    return html.Append("</body></html>\n").ToString();
}

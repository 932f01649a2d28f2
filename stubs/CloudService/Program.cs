// Stand-in for the cloud storage service that CloudConnect's AAA and webUpload talk to. The real
// service can't be had here. One user, given at start, signs in; files, transactions and tokens
// are kept in memory. Portal, gateway and relays are all this one HTTPS port on localhost.
// Start: dotnet run --project stubs/CloudService -- <port> <user> <hashed password> <progkey> [aux password]
// after stubs/make-cert.sh has made the certificate.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: CloudService <port> <user> <hashed password> <progkey> [aux password]");
    return 2;
}
int port = int.Parse(args[0]);
var service = new Service(args[1], args[2], args[3], args.Length > 4 ? args[4] : "", "localhost:" + port);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/member/requestservicegateway/", async (HttpRequest r) => Reply(service.Gateway(await ReadXml(r))));
app.MapPost("/member/requesttoken/", async (HttpRequest r) => Reply(service.RequestToken(await ReadXml(r))));
app.MapPost("/member/releasetoken/", async (HttpRequest r) => Reply(service.ReleaseToken(await ReadXml(r))));
app.MapPost("/find/propfind/", async (HttpRequest r) => Reply(service.Find(await ReadXml(r))));
app.MapGet("/webrelay/initbinaryupload/", (HttpRequest r) => Reply(service.Init(r.Query)));
app.MapPost("/webrelay/resumebinaryupload/", async (HttpRequest r) => Reply(await service.Resume(r.Query["tk"], r.Query["tx"], r.Body)));
app.MapGet("/webrelay/finishbinaryupload/", (string tk, string tx) => Reply(service.Finish(tk, tx)));
app.MapGet("/webrelay/directdownload/{token}/", (string token, string fi) =>
{
    if (!service.Known(token)) return Reply(Service.Status("directdownload", "2"), 403);
    byte[] data = service.Read(fi);
    return data == null ? Results.NotFound() : Results.Bytes(data, "application/octet-stream");
});
// the multipart form of webUpload.UploadFileEx: fields tk (token) and pa (folder), and one file.
// Read by hand: its last boundary is a plain one, not the closing "--boundary--".
app.MapPost("/webrelay/formupload/", async (HttpRequest r) =>
{
    var body = new MemoryStream();
    await r.Body.CopyToAsync(body);
    string boundary = r.ContentType.Split("boundary=")[1].Trim('"');
    var fields = new Dictionary<string, string>();
    string fileName = null;
    byte[] data = null;
    foreach (string part in Encoding.Latin1.GetString(body.ToArray()).Split("--" + boundary))
    {
        int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headEnd < 0) continue;
        string head = Utf8(part[..headEnd]), content = part[(headEnd + 4)..];
        if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content[..^2];
        var file = Regex.Match(head, "filename=\"([^\"]*)\"");
        if (file.Success)
        {
            fileName = file.Groups[1].Value;
            data = Encoding.Latin1.GetBytes(content);
        }
        else fields[Regex.Match(head, "\\bname=\"([^\"]*)\"").Groups[1].Value] = Utf8(content);
    }
    if (data == null) return Reply(Service.Status("formupload", "1"));
    return Reply(service.FormUpload(fields.GetValueOrDefault("tk"), fields.GetValueOrDefault("pa"), fileName, data));
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("CloudService listening on https://localhost:" + port));
app.Run();
return 0;

static async Task<XElement> ReadXml(HttpRequest r) => XElement.Parse(await new StreamReader(r.Body).ReadToEndAsync());

static string Utf8(string latin1) => Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(latin1));

static IResult Reply(XElement reply, int statusCode = 200) => Results.Content(reply.ToString(SaveOptions.DisableFormatting), "text/xml", statusCode: statusCode);

class Service(string user, string hashPassword, string progKey, string auxPassword, string self)
{
    class Upload
    {
        public string Folder, Name, Sha;
        public long Size;
        public MemoryStream Data = new();
    }

    readonly object sync = new();
    readonly HashSet<string> tokens = new();
    readonly Dictionary<string, (byte[] Data, string Sha)> files = new();   // id -> content and its SHA-512
    readonly Dictionary<string, string> names = new();        // folder + "/" + name -> id
    readonly Dictionary<string, Upload> uploads = new();      // transid -> transaction

    public static XElement Status(string root, string status, params (string, string)[] items) =>
        new(root, new XElement("status", status), items.Select(i => new XElement(i.Item1, i.Item2)));

    static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    static string Sha512(byte[] data) => Convert.ToHexStringLower(SHA512.HashData(data));

    static string Value(XElement e, string name) => e.Element(name)?.Value ?? "";

    public bool Known(string token)
    {
        lock (sync) return token != null && tokens.Contains(token);
    }

    // the password as AAA sends it: Triple DES ECB, key = progkey cut or padded with NUL to 24
    bool SignedIn(XElement request)
    {
        if (Value(request, "userid") != user) return false;
        try
        {
            using var des3 = TripleDES.Create();
            des3.Key = Encoding.UTF8.GetBytes(progKey.Length > 24 ? progKey[..24] : progKey.PadRight(24, '\0'));
            byte[] plain = des3.DecryptEcb(Convert.FromBase64String(Value(request, "symmetrypwd")), PaddingMode.PKCS7);
            return Encoding.UTF8.GetString(plain) == hashPassword;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public XElement Gateway(XElement request)
    {
        if (Value(request, "userid") != user || Value(request, "hashpwd") != hashPassword)
            return Status(request.Name.LocalName, "2");
        return Status(request.Name.LocalName, "0", ("servicegateway", self));
    }

    public XElement RequestToken(XElement request)
    {
        string root = request.Name.LocalName;
        if (!SignedIn(request)) return Status(root, "2");
        if (auxPassword != "" && Value(request, "auxpassword") != auxPassword)
        {
            string id = NewId();
            return Status(root, "508", ("auxpasswordurl", Uri.EscapeDataString("https://" + self + "/member/auxpassword/?validateid=" + id)), ("validateid", id));
        }
        string token = NewId();
        lock (sync) tokens.Add(token);
        return Status(root, "0", ("token", token), ("webrelay", "https://" + self), ("inforelay", "https://" + self));
    }

    public XElement ReleaseToken(XElement request)
    {
        if (!SignedIn(request)) return Status(request.Name.LocalName, "2");
        // the token named, else every token of the user
        string token = Value(request, "token");
        lock (sync)
            if (token == "") tokens.Clear();
            else tokens.Remove(token);
        return Status(request.Name.LocalName, "0");
    }

    public XElement Find(XElement request)
    {
        if (!Known(Value(request, "token"))) return Status("propfind", "2");
        string key = Value(request, "parent") + "/" + Encoding.UTF8.GetString(Convert.FromBase64String(Value(request, "find")));
        lock (sync)
        {
            if (!names.TryGetValue(key, out string id)) return Status("propfind", "1");
            return Status("propfind", "0", ("scrip", Value(request, "scrip")), ("type", Value(request, "type")), ("id", id));
        }
    }

    public XElement Init(IQueryCollection q)
    {
        const string root = "initbinaryupload";
        if (!Known(q["tk"])) return Status(root, "2");
        string folder = q["pa"], name = Encoding.UTF8.GetString(Convert.FromBase64String(q["na"])), sha = q["sg"];
        string fi = q["fi"], tx = q["tx"];
        lock (sync)
        {
            string key = folder + "/" + name;
            names.TryGetValue(key, out string current);
            if (fi != null && fi != current) return Status(root, "214");
            string same = files.FirstOrDefault(f => f.Value.Sha == sha).Key;
            if (same != null)
            {
                names[key] = same;
                return Status(root, "0", ("fileid", same));
            }
            if (tx == null || !uploads.TryGetValue(tx, out Upload upload))
            {
                tx = NewId();
                uploads[tx] = upload = new Upload { Folder = folder, Name = name, Sha = sha, Size = long.Parse(q["fs"]) };
            }
            var items = new List<(string, string)> { ("transid", tx), ("offset", upload.Data.Length.ToString()) };
            if (fi != null) items.Add(("latestchecksum", files[fi].Sha));
            return Status(root, "0", items.ToArray());
        }
    }

    // appends the body as it arrives, so that a cut transfer leaves a resumable offset
    public async Task<XElement> Resume(string tk, string tx, Stream body)
    {
        const string root = "resumebinaryupload";
        if (!Known(tk)) return Status(root, "2");
        Upload upload;
        lock (sync)
            if (!uploads.TryGetValue(tx ?? "", out upload)) return Status(root, "1");
        byte[] buffer = new byte[8192];
        int count;
        while ((count = await body.ReadAsync(buffer)) > 0)
            lock (sync) upload.Data.Write(buffer, 0, count);
        return Status(root, "0");
    }

    public XElement Finish(string tk, string tx)
    {
        const string root = "finishbinaryupload";
        if (!Known(tk)) return Status(root, "2");
        lock (sync)
        {
            if (!uploads.TryGetValue(tx ?? "", out Upload upload)) return Status(root, "1");
            byte[] data = upload.Data.ToArray();
            if (data.Length != upload.Size || Sha512(data) != upload.Sha) return Status(root, "1");
            uploads.Remove(tx);
            return Status(root, "0", ("fileid", Store(upload.Folder, upload.Name, data, upload.Sha)));
        }
    }

    public XElement FormUpload(string tk, string folder, string name, byte[] data)
    {
        if (!Known(tk)) return Status("formupload", "2");
        lock (sync) return Status("formupload", "0", ("fileid", Store(folder, name, data, Sha512(data))));
    }

    // a new version of a name keeps its id
    string Store(string folder, string name, byte[] data, string sha)
    {
        if (!names.TryGetValue(folder + "/" + name, out string id))
            names[folder + "/" + name] = id = NewId();
        files[id] = (data, sha);
        return id;
    }

    public byte[] Read(string id)
    {
        lock (sync) return id != null && files.TryGetValue(id, out var file) ? file.Data : null;
    }
}

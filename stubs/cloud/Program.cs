/*
 * Stand-in for the web services that the app calls (firmware list, application update, course
 * document, device bind), for running those jobs on this machine: "cloud.exe http://127.0.0.1:PORT/
 * FOLDER" answers at that address, from the files in FOLDER, with the JSON shapes that the app's
 * callers parse ({"code":1,"msg":"success","data":...}):
 * - POST api/device/package/obtainfirmwarelist: every firmware/*.POVC package, its type and
 *   version read from its 8-byte header (0xFF, type, major, minor);
 * - POST api/vendor/app/getdocument and api/vendor/package/obtainapplication: the newest
 *   document/NAME-VERSION.pdf and app/NAME-VERSION.* file;
 * - POST api.php/ftl/device/binddevice: success when deviceid and code form a line of
 *   devices.txt, each request written to binds.txt;
 * - GET PATH: the file at PATH in FOLDER.
 * Each request it takes is printed as a line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

/// <summary>
/// Main binds one HttpListener to the prefix and answers requests one at a time on its own thread.
/// A request that throws is printed and answered with status 500, and each response is closed
/// either way. Answer serves GET requests from files under the folder. For any other method it
/// parses the body as a form and picks the reply by path, building the JSON text by hand through
/// Success, Failure and Json. Newest compares the trailing version numbers as integers, so NAME-10
/// is taken over NAME-9.
/// </summary>
internal static class Program
{
    private static string root, prefix;

    private static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: cloud http://127.0.0.1:PORT/ FOLDER"); return 2; }
        prefix = args[0];
        root = Path.GetFullPath(args[1]);
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("ready");
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context); }
            catch (Exception failure) { Console.WriteLine("error " + failure.Message); context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath.TrimStart('/');
        Console.WriteLine(context.Request.HttpMethod + " " + path);
        if (context.Request.HttpMethod == "GET")
        {
            string file = Path.GetFullPath(Path.Combine(root, path));
            if (!file.StartsWith(root) || !File.Exists(file)) { context.Response.StatusCode = 404; return; }
            byte[] bytes = File.ReadAllBytes(file);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            return;
        }
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        var form = HttpUtility.ParseQueryString(body);
        string json;
        switch (path)
        {
            case "api/device/package/obtainfirmwarelist":
                json = form["platform"] == null ? Failure("platform is required") : Success("[" + string.Join(",", Firmware()) + "]");
                break;
            case "api/vendor/app/getdocument":
                json = Newest("document", file => Json("version", Version(file), "path", prefix + "document/" + Path.GetFileName(file)));
                break;
            case "api/vendor/package/obtainapplication":
                json = Newest("app", file => Json("version", Version(file), "description", Path.GetFileName(file), "path", "app/" + Path.GetFileName(file)));
                break;
            case "api.php/ftl/device/binddevice":
                string device = form["deviceid"] ?? "", code = form["code"] ?? "";
                File.AppendAllText(Path.Combine(root, "binds.txt"), device + " " + code + "\n");
                if (device.Length == 0 || code.Length == 0) { json = Failure("deviceid and code are required"); break; }
                string devices = Path.Combine(root, "devices.txt");
                bool known = File.Exists(devices) && File.ReadAllLines(devices).Contains(device + " " + code);
                json = "{\"code\":1,\"msg\":\"" + (known ? "success" : "invalid device or code") + "\",\"data\":null}";
                break;
            default:
                context.Response.StatusCode = 404;
                return;
        }
        byte[] reply = Encoding.UTF8.GetBytes(json);
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = reply.Length;
        context.Response.OutputStream.Write(reply, 0, reply.Length);
    }

    private static IEnumerable<string> Firmware()
    {
        string folder = Path.Combine(root, "firmware");
        if (!Directory.Exists(folder)) yield break;
        int id = 0;
        foreach (string file in Directory.GetFiles(folder, "*.POVC").OrderBy(name => name))
        {
            var header = new byte[8];
            using (var stream = File.OpenRead(file)) stream.Read(header, 0, 8);
            if (header[0] != 0xFF) continue;
            int type = header[1] == 0xAA ? 1 : header[1];
            yield return "{\"id\":" + (++id) + ",\"platform_id\":1,\"name\":\"" + Path.GetFileNameWithoutExtension(file)
                + "\",\"packagename\":\"\",\"type\":\"" + type + "\",\"version\":" + (header[2] * 100 + header[3])
                + ",\"path\":\"firmware/" + Path.GetFileName(file) + "\",\"description\":\"\",\"update_time\":\""
                + File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd HH:mm:ss") + "\"}";
        }
    }

    // NAME-VERSION.ext gives VERSION.
    private static string Version(string file)
    {
        return Regex.Match(Path.GetFileNameWithoutExtension(file), "-(\\d+)$").Groups[1].Value;
    }

    private static string Newest(string folder, Func<string, string> data)
    {
        string directory = Path.Combine(root, folder);
        string newest = Directory.Exists(directory) ? Directory.GetFiles(directory).Where(file => Version(file).Length > 0)
            .OrderBy(file => int.Parse(Version(file))).LastOrDefault() : null;
        return newest == null ? Failure("nothing to offer") : Success(data(newest));
    }

    private static string Json(params string[] pairs)
    {
        var members = new List<string>();
        for (int i = 0; i < pairs.Length; i += 2)
            members.Add("\"" + pairs[i] + "\":\"" + HttpUtility.JavaScriptStringEncode(pairs[i + 1]) + "\"");
        return "{" + string.Join(",", members) + "}";
    }

    private static string Success(string data)
    {
        return "{\"code\":1,\"msg\":\"success\",\"data\":" + data + "}";
    }

    private static string Failure(string message)
    {
        return "{\"code\":0,\"msg\":\"" + HttpUtility.JavaScriptStringEncode(message) + "\",\"data\":null}";
    }
}

// Stand-in for game.example's download service: serves FOLDER over HTTPS on port 443 and publishes the setup
// FOLDER/download/windows/Elderen-Setup-x.y.z.exe as launcher.json there, signed with KEY. Usage: GameServer.exe FOLDER KEY
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Elderen;

static class GameServer
{
    static void Main(string[] args)
    {
        var setup = Directory.GetFiles(args[0] + "/download/windows", "Elderen-Setup-*.exe")[0];
        var name = Path.GetFileName(setup); var bytes = File.ReadAllBytes(setup);
        var r = new Release { version = name.Substring(14, name.Length - 18), url = "https://game.example/download/windows/" + name, size = bytes.Length };
        using (var sha = SHA256.Create()) r.sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(File.ReadAllText(args[1]));
            r.signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(Launcher.Canonical(r)), "SHA256"));
        }
        File.WriteAllText(args[0] + "/download/windows/launcher.json", new JavaScriptSerializer().Serialize(r));
        var listener = new HttpListener();
        listener.Prefixes.Add("https://*:443/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext(); var file = args[0] + context.Request.Url.AbsolutePath;
            if (File.Exists(file))
            {
                bytes = File.ReadAllBytes(file);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}

// Stand-in for the PELRIVEX Arena portal: takes the checker's reports and heartbeats on a loopback address,
// for the session codes (identifiant.jeton, one a line) that the referee issued.
// portal.exe <prefix, e.g. http://127.0.0.1:5057/> <codes file> <folder for the reports>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PelrivexPortal
{
    static class Program
    {
        static void Main(string[] args)
        {
            var codes = new HashSet<string>(File.ReadAllLines(args[1]).Select(delegate(string x) { return x.Trim(); }));
            Directory.CreateDirectory(args[2]);
            var json = new JavaScriptSerializer { MaxJsonLength = 300000 };
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Portail PELRIVEX Arena (stand-in) sur " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, object> request = null;
                try { request = json.DeserializeObject(body) as Dictionary<string, object>; } catch (ArgumentException) { }
                string challengeId = Value(request, "challengeId"), action = Value(request, "action"), detail = "";
                int status = 200; string answer = "{}";
                if (context.Request.HttpMethod != "POST" || (path != "/api/reports" && path != "/api/fairplay/heartbeat")) { status = 404; answer = "Adresse inconnue."; }
                else if (request == null) { status = 400; answer = "Requête illisible."; }
                else if (!codes.Contains(challengeId + "." + Value(request, "token"))) { status = 403; answer = "Code de session inconnu ou expiré."; }
                else if (path == "/api/reports")
                {
                    detail = Guid.NewGuid().ToString("N");
                    File.WriteAllText(Path.Combine(args[2], detail + ".json"), body, new UTF8Encoding(false));
                    answer = json.Serialize(new { reportId = detail });
                }
                else if (action == "pulse" || action == "finish") { detail = action; }
                else { status = 400; answer = "Action inconnue."; }
                Console.WriteLine(status + " " + path + " " + challengeId + " " + detail);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "application/json" : "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Value(Dictionary<string, object> request, string name)
        {
            return request != null && request.ContainsKey(name) ? Convert.ToString(request[name]) : "";
        }
    }
}

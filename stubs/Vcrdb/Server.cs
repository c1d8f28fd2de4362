/*
 * Stand-in for the VCRDB website, for this machine only. It serves each crosshair of
 * crosshairs.txt (id|name|code) as /crosshair/<id>, with the name in the first <h1> and the code
 * in <code id="crosshairCode">, a home page listing them at /, and 404 for anything else.
 * Usage: mono Vcrdb.exe <port>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Vcrdb
{
    static class Server
    {
        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8765";
            string[][] crosshairs = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crosshairs.txt"))
                .Where(line => line.Length > 0 && !line.StartsWith("#")).Select(line => line.Split('|')).ToArray();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("VCRDB stand-in on http://localhost:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath, html = null;
                if (path == "/")
                    html = "<h1>VCRDB</h1><ul>" + string.Concat(crosshairs.Select(c => "<li><a href=\"/crosshair/" + c[0] + "\">" + c[1] + "</a></li>")) + "</ul>";
                string[] found = crosshairs.FirstOrDefault(c => path == "/crosshair/" + c[0]);
                if (found != null)
                    html = "<h1>" + found[1] + "</h1><p>Crosshair code:</p><code id=\"crosshairCode\">" + found[2] + "</code>";
                context.Response.StatusCode = html == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes("<!doctype html><html><body>" + (html ?? "<h1>Not found</h1>") + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}

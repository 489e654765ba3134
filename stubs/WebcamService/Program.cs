// Small replacement for the webcam service, its relay and the users' broadcasters: one HTTP server on
// 127.0.0.1 (port from the argument, 8080 by default) that also answers as an HTTP proxy, so that the
// app's fixed host names reach it. Accounts, cams and images come from data/; every answer is computed
// from them and the request, and each request served is printed on a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

WebcamService service = new WebcamService (Path.Combine (AppContext.BaseDirectory, "data"));
service.Start (args.Length > 0 ? int.Parse (args [0]) : 8080);
Console.WriteLine ("Webcam service on 127.0.0.1:" + service.Port);
Thread.Sleep (Timeout.Infinite);

public class WebcamService
{
   private string data;
   private List<string[]> cams;
   private ConcurrentDictionary<string, int> currentCam = new ConcurrentDictionary<string, int> ();
   private TcpListener listener;
   public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string> ();
   public int Port { get { return ((IPEndPoint) listener.LocalEndpoint).Port; } }

   // cams.txt: id;owner;name;online;public;password;ptz;type;archive;outside;LAN;connection;reachable;names
   public WebcamService (string data)
   {
      this.data = data;
      cams = File.ReadAllLines (Path.Combine (data, "cams.txt")).Where (line => !line.StartsWith ("#")).Select (line => line.Split (';')).ToList ();
   }

   public void Start (int port)
   {
      listener = new TcpListener (IPAddress.Loopback, port);
      listener.Start ();
      Task.Run (async () => {
         while (true) {
            TcpClient client = await listener.AcceptTcpClientAsync ();
            _ = Task.Run (() => Serve (client));
         }
      });
   }

   private void Record (string line)
   {
      Log.Enqueue (line);
      Console.WriteLine ("service: " + line);
   }

   private void Serve (TcpClient client)
   {
      using (client) {
         try {
            NetworkStream stream = client.GetStream ();
            StreamReader reader = new StreamReader (stream);
            string[] request = reader.ReadLine ().Split (' ');
            string line, auth = null, host = null;
            while (!string.IsNullOrEmpty (line = reader.ReadLine ())) {
               string[] header = line.Split (':', 2);
               if (header [0].Equals ("Authorization", StringComparison.OrdinalIgnoreCase)) {
                  auth = header [1].Trim ();
               } else if (header [0].Equals ("Host", StringComparison.OrdinalIgnoreCase)) {
                  host = header [1].Trim ();
               }
            }
            // A proxy request names the absolute URL; a plain one its path and Host.
            Uri uri = new Uri (request [1].StartsWith ("http://") ? request [1] : "http://" + host + request [1]);
            int status = 200;
            byte[] body;
            try {
               body = Answer (uri, auth, ((IPEndPoint) client.Client.RemoteEndPoint).Address.ToString (), ref status);
            } catch (Exception e) {
               status = 500;
               body = Encoding.UTF8.GetBytes (e.Message);
            }
            Record (request [0] + " " + uri + " " + status);
            string head = "HTTP/1.1 " + status + " " + (HttpStatusCode) status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n";
            if (status == 401) {
               head += "WWW-Authenticate: Basic realm=\"cam\"\r\n";
            }
            stream.Write (Encoding.ASCII.GetBytes (head + "\r\n"));
            stream.Write (body);
         } catch (IOException) {
         }
      }
   }

   private byte[] Answer (Uri uri, string auth, string caller, ref int status)
   {
      NameValueCollection query = HttpUtility.ParseQueryString (uri.Query);
      string path = uri.AbsolutePath;
      string[] cam = cams.FirstOrDefault (c => c [0] == query ["cam"] || c [9] == uri.Host || c [10] == uri.Host);
      string answer;

      if (path == "/login_mob2.php") {
         string user = query ["user"] ?? "", pass = query ["pass"] ?? "";
         List<string[]> own = cams.Where (c => c [1] == user).ToList ();
         string[] accounts = File.ReadAllLines (Path.Combine (data, "accounts.txt"));
         if (user == "" || pass == "") {
            answer = "<error>missing fields</error>";
         } else if (accounts.Contains (user + ";" + pass + ";unregistered")) {
            // An account that has not yet been made in the broadcaster
            answer = "NOT_REGISTERED";
         } else if (!accounts.Contains (user + ";" + pass)) {
            answer = "<error>user not found</error>";
         } else if (own.Count == 0) {
            answer = "<error>no cameras</error>";
         } else if (!own.Any (c => c [3] == "1")) {
            answer = "<error>no cameras online</error>";
         } else {
            answer = CamList (own, caller);
         }
      } else if (path == "/live_mob2.php") {
         answer = CamList (cams.Where (c => c [4] == "1"), caller);
      } else if (path == "/image.php" || path == "/snapshot.jpg") {
         // The relay's image, or the broadcaster's when asked at its own address; five images a second
         Thread.Sleep (200);
         if (path == "/snapshot.jpg" && cam [12] == "0") {
            status = 502;
            return Encoding.UTF8.GetBytes ("broadcaster unreachable");
         }
         if (cam [5] != "" && auth != "Basic " + Convert.ToBase64String (Encoding.UTF8.GetBytes (cam [1] + ":" + cam [5]))) {
            status = 401;
            return new byte[0];
         }
         string image = cam [13] == "" ? cam [0] : cam [0] + "-" + currentCam.GetValueOrDefault (cam [0]);
         return File.ReadAllBytes (Path.Combine (data, "images", image + ".png"));
      } else if (path == "/archive.php") {
         string folder = Path.Combine (data, "archive", cam [0]);
         if (!Directory.Exists (folder)) {
            answer = "empty";
         } else {
            string date = Path.GetFileName (Directory.GetDirectories (folder).First ());
            string[] files = Directory.GetFiles (Path.Combine (folder, date)).Select (Path.GetFileName).Order ().ToArray ();
            answer = string.Join (";", uri.Host, uri.Port, cam [0], date, string.Join ("|", files));
         }
      } else if (path.StartsWith ("/archive/")) {
         Thread.Sleep (200);
         return File.ReadAllBytes (Path.Combine (data, path.Substring (1)));
      } else if (path == "/camnames.php") {
         answer = cam [13].Replace (',', ';');
      } else if (path == "/camchange.php") {
         currentCam [cam [0]] = int.Parse (query ["index"]);
         answer = "ok";
      } else if (path == "/ptz.php") {
         string[] command = query ["cmd"].Split ('|');
         Record ("ptz cam " + command [1] + ": " + command [0]);
         answer = "ok";
      } else {
         status = 404;
         answer = "not found";
      }
      return Encoding.UTF8.GetBytes (answer);
   }

   // The online cams, '|' between cams and ';' between their 19 fields.
   private string CamList (IEnumerable<string[]> list, string caller)
   {
      return string.Join ("|", list.Where (c => c [3] == "1").Select (c => string.Join (";", c [2], "relay.webcamserver.example", "80",
         "/image.php?cam=" + c [0], c [6], c [5] == "" ? "0" : "1", "/ptz.php?cmd=", "0", c [9], c [10], "8090", caller,
         c [7], c [8], "/archive.php?cam=" + c [0], c [0], "0", c [1], c [11])));
   }
}

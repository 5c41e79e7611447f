// Stand-in replacement of the Last.fm service: the radio protocol, the submissions protocol 1.2 and the web service 2.0, over a folder of MP3 files and a users file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LastFmServer {
    /// <summary>A track of the catalogue, from an MP3 file's tags.</summary>
    public class Song {
        public int Id;
        public String Title, Artist, Album, Path;
        public String[] Genres;
        public uint Number;
        public int Duration;
        public Boolean HasPicture;

        public String Name {
            get { return Artist + " - " + Title; }
        }
    }

    public class Playlist {
        public int Id;
        public String Title;
        public List<Song> Tracks;
    }

    public class User {
        public String Name, Password, NowPlaying = "";
        public Boolean Subscriber;
        public List<Playlist> Playlists;
        public List<Song> Library, Loved, Banned = new List<Song>();
        public Dictionary<String, List<Song>> Tags;
        public List<String> Neighbours;

        /// <summary>What the tuned station has not handed out yet.</summary>
        public List<Song> Station = new List<Song>();
        /// <summary>What each station (by its URL) has handed out; tuning in again goes on with the rest.</summary>
        public Dictionary<String, HashSet<Song>> Heard = new Dictionary<String, HashSet<Song>>();
        public HashSet<Song> Handed = new HashSet<Song>();
        /// <summary>How often the user tuned in; the locations handed out before the last time are void.</summary>
        public int Tuned;
    }

    /// <summary>Arguments of a request; a missing one is "".</summary>
    public class Args : Dictionary<String, String> {
        public new String this[String key] {
            get {
                String value;
                return TryGetValue(key, out value) ? value : "";
            }
            set { base[key] = value; }
        }
    }

    /// <summary>
    /// Serves on 127.0.0.1:PORT what the program's Last.fm classes ask for. Arguments: PORT MUSICFOLDER USERSFILE.
    /// </summary>
    public class Server {
        /// <summary>Tracks that one playlist request hands out.</summary>
        private const int Few = 3;
        private static readonly StringComparer Ic = StringComparer.OrdinalIgnoreCase;

        public readonly String Address;
        public readonly List<Song> Songs = new List<Song>();
        public readonly Dictionary<String, User> Users = new Dictionary<String, User>(Ic);
        private readonly ILookup<String, String> similar;
        private readonly Dictionary<String, User> sessions = new Dictionary<String, User>();
        private readonly HttpListener listener = new HttpListener();

        public static void Main(String[] args) {
            if (args.Length != 3) {
                Console.WriteLine("LastFmServer PORT MUSICFOLDER USERSFILE");
                return;
            }

            var server = Start(Int32.Parse(args[0]), args[1], args[2]);
            Console.WriteLine(server.Address + ": " + server.Songs.Count + " tracks, " + server.Users.Count + " users");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port, String music, String users) {
            var server = new Server(port, music, users);
            server.listener.Prefixes.Add(server.Address + "/");
            server.listener.Start();
            new Thread(server.Run) {IsBackground = true}.Start();
            return server;
        }

        public void Stop() {
            listener.Close();
        }

        /// <summary>
        /// The catalogue from the tags of the MP3 files below music; the users (password, subscriber,
        /// playlists, library, loved tracks, tags, neighbours) and similar artists from the XML file.
        /// </summary>
        private Server(int port, String music, String users) {
            Address = "http://127.0.0.1:" + port;

            foreach (var path in Directory.GetFiles(music, "*.mp3", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)) {
                using (var file = TagLib.File.Create(path)) {
                    var tag = file.Tag;
                    Songs.Add(new Song {
                        Id = Songs.Count + 1, Path = path, Artist = tag.FirstPerformer ?? "", Album = tag.Album ?? "", Genres = tag.Genres, Number = tag.Track,
                        Title = String.IsNullOrEmpty(tag.Title) ? System.IO.Path.GetFileNameWithoutExtension(path) : tag.Title,
                        Duration = (int) file.Properties.Duration.TotalMilliseconds, HasPicture = tag.Pictures.Length > 0
                    });
                }
            }

            var root = XElement.Load(users);
            Func<XElement, List<Song>> tracks = e => e == null ? new List<Song>() : e.Elements("track").Select(t => Find(t.Value)).Where(s => s != null).ToList();
            similar = root.Elements("similar").ToLookup(e => (String) e.Attribute("artist"), e => e.Value, Ic);

            foreach (var e in root.Elements("user")) {
                Users[(String) e.Attribute("name")] = new User {
                    Name = (String) e.Attribute("name"), Password = (String) e.Attribute("password"), Subscriber = (String) e.Attribute("subscriber") == "1",
                    Playlists = e.Elements("playlist").Select(p => new Playlist {Id = (int) p.Attribute("id"), Title = (String) p.Attribute("title"), Tracks = tracks(p)}).ToList(),
                    Library = tracks(e.Element("library")), Loved = tracks(e.Element("loved")),
                    Tags = e.Elements("tag").ToDictionary(t => (String) t.Attribute("name"), tracks, Ic),
                    Neighbours = e.Elements("neighbour").Select(n => n.Value).ToList()
                };
            }
        }

        /// <summary>The track named "Artist - Title", or null.</summary>
        private Song Find(String name) {
            return Songs.FirstOrDefault(s => Ic.Equals(s.Name, name.Trim()));
        }

        private void Run() {
            while (listener.IsListening) {
                HttpListenerContext c;
                try {
                    c = listener.GetContext();
                } catch {
                    return;
                }

                try {
                    Handle(c);
                } catch (Exception ex) {
                    Console.WriteLine(ex);
                }

                try { c.Response.Close(); } catch {}
            }
        }

        #region Protocol
        private void Handle(HttpListenerContext c) {
            var path = c.Request.Url.AbsolutePath;
            var args = Read(c.Request);
            Song song;

            if (path == "/2.0/") {
                XElement result;
                try {
                    // This stub reads only the method and its listed arguments and never checks
                    // api_key or api_sig, which the real Last.fm web service requires (api_sig on
                    // authenticated and write methods).
                    result = Call(args["method"], args);
                } catch (Exception ex) {
                    // Here the error element carries only the message text, whereas Last.fm's web
                    // service also gives it a numeric code attribute.
                    Write(c, 400, "text/xml", new XElement("lfm", new XAttribute("status", "failed"), new XElement("error", ex.Message)).ToString());
                    return;
                }
                Write(c, 200, "text/xml", new XElement("lfm", new XAttribute("status", "ok"), result).ToString());
            } else if (path.StartsWith("/play/")) {
                // /play/USER/TUNED/ID.mp3 redirects to the file until the user tunes in again.
                var p = path.Split('/');
                User u;
                if (p.Length == 5 && Users.TryGetValue(Uri.UnescapeDataString(p[2]), out u) && p[3] == u.Tuned.ToString()) {
                    c.Response.Redirect(Address + "/mp3/" + p[4]);
                    Write(c, 302, "text/plain", "");
                } else Write(c, 404, "text/plain", "Not found");
            } else if ((song = Songs.FirstOrDefault(s => path == "/mp3/" + s.Id + ".mp3")) != null) {
                Write(c, 200, "audio/mpeg", File.ReadAllBytes(song.Path));
            } else if ((song = Songs.FirstOrDefault(s => path == "/image/" + s.Id && s.HasPicture)) != null) {
                using (var file = TagLib.File.Create(song.Path)) Write(c, 200, file.Tag.Pictures[0].MimeType, file.Tag.Pictures[0].Data.Data);
            } else {
                var text = Radio(path, args);
                Write(c, text == null ? 404 : 200, text != null && text.StartsWith("<") ? "text/xml" : "text/plain", text ?? "Not found");
            }
        }

        /// <summary>The radio protocol and the submissions protocol 1.2: the answer's text, or null for an unknown address.</summary>
        private String Radio(String path, Args args) {
            User u = null;
            var session = args[path == "/radio/adjust.php" ? "session" : path == "/radio/xspf.php" ? "sk" : "s"];
            var known = sessions.TryGetValue(session, out u);

            switch (path) {
                case "/radio/handshake.php":
                    u = Login(args["username"], p => args["passwordmd5"] == MD5(p));
                    if (u == null) return "session=FAILED\nmsg=Wrong user name or password\n";
                    return "session=" + NewSession(u) + "\nsubscriber=" + (u.Subscriber ? 1 : 0) + "\nbase_url=" + Address.Substring(7) + "\nbase_path=/radio\n";
                case "/":
                    // The timestamp t is only hashed into the token and never compared with the
                    // clock, whereas the real 1.2 handshake answers BADTIME when it is too far
                    // off.
                    u = Login(args["u"], p => args["a"] == MD5(MD5(p) + args["t"]));
                    return u == null ? "BADAUTH\n" : "OK\n" + NewSession(u) + "\n" + Address + "/np\n" + Address + "/submit\n";
                case "/radio/adjust.php":
                    if (!known) return "response=FAILED\nerror=Invalid session\n";
                    try {
                        TuneIn(u, args["url"]);
                    } catch (Exception ex) {
                        return "response=FAILED\nerror=" + ex.Message + "\n";
                    }
                    return "response=OK\nurl=" + args["url"] + "\n";
                case "/radio/xspf.php":
                    return known ? Next(u).ToString() : "<error>Invalid session</error>";
                case "/np":
                    if (!known) return "BADSESSION\n";
                    u.NowPlaying = args["a"] + " - " + args["t"];
                    return "OK\n";
                case "/submit":
                    if (!known) return "BADSESSION\n";
                    // Only the first submission (index 0) is read and its timestamp is ignored,
                    // whereas the real 1.2 protocol takes up to 50 submissions in one request.
                    var rating = args["r[0]"];
                    try {
                        Act(u, rating == "L" ? u.Loved : rating == "B" ? u.Banned : u.Library, args["a[0]"], args["t[0]"]);
                    } catch (Exception ex) {
                        return "FAILED " + ex.Message + "\n";
                    }
                    return "OK\n";
                default:
                    return null;
            }
        }

        /// <summary>A method of the web service 2.0: the content of the answer's "lfm" element. A failure throws with its text.</summary>
        private XElement Call(String method, Args args) {
            User u;
            Song song;

            switch (method) {
                case "auth.getMobileSession":
                    u = Login(args["username"], p => args["authToken"] == MD5(args["username"].ToLower() + MD5(p)));
                    if (u == null) throw new Exception("Invalid authentication token: wrong user name or password");
                    return new XElement("session", new XElement("name", u.Name), new XElement("key", NewSession(u)), new XElement("subscriber", u.Subscriber ? 1 : 0));
                case "user.getPlaylists":
                    if (!Users.TryGetValue(args["user"], out u)) throw new Exception("No user with that name");
                    return new XElement("playlists", new XAttribute("user", u.Name), u.Playlists.Select(p =>
                        new XElement("playlist", new XElement("id", p.Id), new XElement("title", p.Title), new XElement("size", p.Tracks.Count))));
                case "track.getInfo":
                    if ((song = Find(args["artist"] + " - " + args["track"])) == null) throw new Exception("Track not found");
                    return new XElement("track", new XElement("name", song.Title), new XElement("artist", new XElement("name", song.Artist)),
                        new XElement("album", new XAttribute("position", song.Number), new XElement("artist", song.Artist), new XElement("title", song.Album),
                            new XElement("image", new XAttribute("size", "large"), Image(song))));
                case "playlist.fetch":
                    // The whole playlist; its owner counts as tuned in to it.
                    var url = args["playlistURL"].Split('/');
                    var playlist = url.Length > 3 && url[2] == "playlist" ? Playlist(url[3]) : null;
                    if (playlist == null) throw new Exception("Playlist not found");
                    u = Users.Values.First(x => x.Playlists.Contains(playlist));
                    u.Tuned++;
                    return Xspf(u, playlist.Tracks.Where(s => !u.Banned.Contains(s)));
            }

            if (!sessions.TryGetValue(args["sk"], out u)) throw new Exception("Invalid session key");

            switch (method) {
                case "radio.tune":
                    TuneIn(u, args["station"]);
                    return new XElement("station", new XElement("url", args["station"]));
                case "radio.getPlaylist":
                    return Next(u);
                case "track.updateNowPlaying":
                    u.NowPlaying = args["artist"] + " - " + args["track"];
                    return null;
                case "track.love":
                case "track.ban":
                case "track.scrobble":
                    Act(u, method == "track.love" ? u.Loved : method == "track.ban" ? u.Banned : u.Library, args["artist"], args["track"]);
                    return null;
                default:
                    throw new Exception("Invalid method: " + method);
            }
        }
        #endregion

        #region Stations
        /// <summary>
        /// The tracks of a lastfm:// station for the user. Recommendations, user tags and loved
        /// tracks are for subscribers only.
        /// </summary>
        private IEnumerable<Song> Station(User u, String url) {
            // lastfm://KIND/NAME/WHAT, padded so that NAME and WHAT are there
            var p = (url.StartsWith("lastfm://") ? url.Substring(9) : "").Split('/').Concat(new[] {"", ""}).ToArray();
            var kind = p[0] + "/" + (p[0] == "usertags" ? "" : p[2]);
            var o = Users.ContainsKey(p[1]) ? Users[p[1]] : null;
            var playlist = Playlist(p[1]);

            if ((kind == "usertags/" || kind == "user/recommended" || kind == "user/loved") && !u.Subscriber)
                throw new Exception("This station is only available to subscribers");

            if (kind == "globaltags/")
                return Songs.Where(s => s.Genres.Contains(p[1], Ic));
            if (kind == "artist/similarartists")
                return Songs.Where(s => Ic.Equals(s.Artist, p[1]) || similar[p[1]].Contains(s.Artist, Ic));
            if ((kind == "playlist/" || kind == "playlist/shuffle") && playlist != null)
                return playlist.Tracks;
            if (o == null)
                throw new Exception("No such station: " + url);

            switch (kind) {
                case "usertags/":
                    return o.Tags.ContainsKey(p[2]) ? o.Tags[p[2]] : new List<Song>();
                case "user/personal":
                    return o.Library;
                case "user/loved":
                    return o.Loved;
                case "user/neighbours":
                    return o.Neighbours.Where(Users.ContainsKey).SelectMany(n => Users[n].Library);
                case "user/recommended":
                    var artists = o.Library.SelectMany(s => similar[s.Artist]).ToList();
                    return Songs.Where(s => artists.Contains(s.Artist, Ic) && !o.Library.Contains(s));
                default:
                    throw new Exception("No such station: " + url);
            }
        }

        private Playlist Playlist(String id) {
            return Users.Values.SelectMany(x => x.Playlists).FirstOrDefault(x => x.Id.ToString() == id);
        }

        private void TuneIn(User u, String url) {
            if (!u.Heard.ContainsKey(url)) u.Heard[url] = new HashSet<Song>();
            u.Handed = u.Heard[url];
            u.Station = Station(u, url).Distinct().Where(s => !u.Handed.Contains(s)).ToList();
            u.Tuned++;
        }

        /// <summary>The next few tracks of the tuned station not handed out yet, banned ones left out.</summary>
        private XElement Next(User u) {
            u.Station.RemoveAll(u.Banned.Contains);
            var few = u.Station.Take(Few).ToList();
            u.Station.RemoveRange(0, few.Count);
            u.Handed.UnionWith(few);
            return Xspf(u, few);
        }

        private XElement Xspf(User u, IEnumerable<Song> songs) {
            XNamespace x = "http://xspf.org/ns/0/";
            return new XElement(x + "playlist", new XAttribute("version", "1"), new XElement(x + "title", "Last.fm"), new XElement(x + "trackList", songs.Select(s =>
                new XElement(x + "track", new XElement(x + "location", Address + "/play/" + Uri.EscapeDataString(u.Name) + "/" + u.Tuned + "/" + s.Id + ".mp3"),
                    new XElement(x + "title", s.Title), new XElement(x + "creator", s.Artist), new XElement(x + "album", s.Album),
                    new XElement(x + "duration", s.Duration), new XElement(x + "trackNum", s.Number), new XElement(x + "image", Image(s))))));
        }

        private String Image(Song s) {
            return s.HasPicture ? Address + "/image/" + s.Id : "";
        }

        /// <summary>Adds the track to the user's list (library, loved or banned tracks).</summary>
        private void Act(User u, List<Song> list, String artist, String title) {
            var song = Find(artist + " - " + title);
            if (song == null) throw new Exception("Track not found");
            if (!list.Contains(song)) list.Add(song);
        }
        #endregion

        #region Helpers
        private User Login(String name, Func<String, Boolean> passwordMatches) {
            User u;
            return Users.TryGetValue(name, out u) && passwordMatches(u.Password) ? u : null;
        }

        private String NewSession(User u) {
            var key = Guid.NewGuid().ToString("N");
            sessions[key] = u;
            return key;
        }

        private static String MD5(String s) {
            using (var md5 = System.Security.Cryptography.MD5.Create()) {
                return String.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>The arguments of the query and of a form-encoded body.</summary>
        private static Args Read(HttpListenerRequest request) {
            var text = request.RawUrl.Contains("?") ? request.RawUrl.Substring(request.RawUrl.IndexOf('?') + 1) : "";
            if (request.HasEntityBody) {
                using (var reader = new StreamReader(request.InputStream)) text += "&" + reader.ReadToEnd();
            }

            var args = new Args();
            foreach (var pair in text.Split('&').Where(p => p != "").Select(p => p.Split(new[] {'='}, 2)))
                args[Uri.UnescapeDataString(pair[0])] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            return args;
        }

        private static void Write(HttpListenerContext c, int status, String type, String text) {
            Write(c, status, type, Encoding.UTF8.GetBytes(text));
        }

        private static void Write(HttpListenerContext c, int status, String type, byte[] data) {
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = data.Length;
            if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(data, 0, data.Length);
        }
        #endregion
    }
}

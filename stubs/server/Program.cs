// Stand-in for the maker's map-management server ("MapManage", XML), the 7G car-service server (JSON) and the host of
// the map archives: a local HttpListener program for runs and tests, not the real servers. Also writes stand-in SD cards (make-card).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    static class Program
    {
        class Card { public string Cid, Limit, Version, Step; }
        class MapVer { public string Version; public List<string[]> Files = new List<string[]>(), Parts = new List<string[]>(); public long Size; }

        static readonly Dictionary<string, string> Set = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly SortedDictionary<string, MapVer> Maps = new SortedDictionary<string, MapVer>(StringComparer.Ordinal);
        static readonly object Lock = new object();
        static string StateDir, MapsDir;

        static string S(string key) => Set.TryGetValue(key, out var v) && v != null ? v : "";
        static string StateFile(string name) => Path.Combine(StateDir, name);

        static int Main(string[] args)
        {
            foreach (string k in ConfigurationManager.AppSettings) Set[k] = ConfigurationManager.AppSettings[k];
            bool makeCard = args.Length > 0 && args[0] == "make-card";
            for (int i = makeCard ? 1 : 0; i + 1 < args.Length; i += 2)
                Set[args[i].TrimStart('-').Replace("-", "")] = args[i + 1];
            StateDir = S("State") != "" ? S("State") : Path.Combine(Path.GetTempPath(), "stand-in-server");
            MapsDir = S("Maps") != "" ? S("Maps") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maps");
            Directory.CreateDirectory(StateDir);
            if (makeCard) return MakeCard();

            LoadMaps();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + S("Port") + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + S("Port") + "/ state " + StateDir);
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        // ---- HTTP ----
        static void Handle(HttpListenerContext ctx)
        {
            var rq = ctx.Request;
            string path = rq.Url.AbsolutePath, type = "application/json", body = "";
            int status = 200;
            try
            {
                string input = new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEnd();
                Match m;
                if (path.StartsWith("/maps/"))
                {
                    string file = Path.Combine(StateFile("archives"), Path.GetFileName(path));
                    if (File.Exists(file))
                    {
                        ctx.Response.ContentType = "application/octet-stream";
                        ctx.Response.ContentLength64 = new FileInfo(file).Length;
                        using (var fs = File.OpenRead(file)) fs.CopyTo(ctx.Response.OutputStream);
                        ctx.Response.Close();
                        return;
                    }
                    status = 404;
                }
                else if ((m = Regex.Match(path, @"^/MapManage/(\w+)$")).Success)
                {
                    type = "application/xml; charset=utf-8";
                    string name = m.Groups[1].Value;
                    if (name != "GetToolVersion" && !KeyOk(rq, "MapManage")) { status = 403; body = "<message>Forbidden</message>"; }
                    else lock (Lock) body = MapManage(name, rq, input);
                    if (body == null) status = 404;
                }
                else if ((m = Regex.Match(path, @"^/global-([a-z]+)-[a-z]+/v3/cars/(auth|info|security|security/confirm|security/restore)$")).Success)
                {
                    if (!KeyOk(rq, m.Groups[1].Value)) { status = 403; body = "{\"message\":\"Forbidden\"}"; }
                    else lock (Lock) body = JsonConvert.SerializeObject(Cars(m.Groups[2].Value, rq, input));
                }
                else status = 404;
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
                Console.Error.WriteLine(e);
            }
            Console.WriteLine(rq.HttpMethod + " " + rq.Url.PathAndQuery + " -> " + status);
            byte[] bytes = new UTF8Encoding(false).GetBytes(body ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static bool KeyOk(HttpListenerRequest rq, string name)
        {
            string key = S("Key." + name);
            return key != "" && rq.Headers["x-api-key"] == key;
        }

        // ---- MapManage (XML) ----
        static string Xml(string inner) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><RESPONSE>" + inner + "</RESPONSE>";

        static string MapManage(string name, HttpListenerRequest rq, string input)
        {
            var q = rq.QueryString;
            switch (name)
            {
                case "GetToolVersion":
                    if (S("Maintenance").Equals("true", StringComparison.OrdinalIgnoreCase)) return Xml("<CODE>E001-002</CODE>");
                    return Xml("<CODE>0</CODE><TOOLS><FOR_USER_7GOV><VERSION>" + S("ToolVersion") + "</VERSION></FOR_USER_7GOV></TOOLS><SUM>" + S("Sum") + "</SUM>");
                case "GetMapInfo":
                    return MapInfo(rq.Url.GetLeftPart(UriPartial.Authority));
                case "ErrorInfo":
                    Directory.CreateDirectory(StateFile("reports"));
                    File.WriteAllText(Path.Combine(StateFile("reports"), DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json"), input);
                    return "";
            }
            string hash = q["cid"] ?? "";
            var cards = Cards();
            var card = cards.FirstOrDefault(c => Md5(S("CidSalt") + c.Cid) == hash.ToLowerInvariant());
            if (name == "GetSdInfo")
            {
                if (card == null) return Xml("<CODE>1</CODE><HASH>" + hash + "</HASH>");
                byte[] par = Derive("PAR|" + card.Cid + "|" + card.Version, 64);
                return Xml("<CODE>0</CODE><HASH>" + hash + "</HASH><BLOB>" + Hex(par) + "</BLOB><LABEL>" + card.Version + "</LABEL><BLOBHASH>" + Md5(par) + "</BLOBHASH>");
            }
            if (!new[] { "StartDataUpdate", "StartDataDownload", "StartDataExtract", "StartMapDataUpdate", "UpdateUserData" }.Contains(name)) return null;
            if (card == null) return Xml("<CODE>E001</CODE>");
            card.Step = name;
            if (name == "UpdateUserData" && Maps.ContainsKey(q["updateMapVersion"] ?? "")) card.Version = q["updateMapVersion"];
            SaveCards(cards);
            return Xml("<CODE>0</CODE>");
        }

        static string MapInfo(string baseUrl)
        {
            DateTime now = DateTime.UtcNow;
            var gen = new XElement("GEN", new XAttribute("model", "7.0OV"));
            foreach (var area in Maps.Values.GroupBy(v => v.Version.Substring(0, 4)))
            {
                var newest = area.Last().Version;
                var cmu = new XElement("CMU", new XAttribute("range", area.Key), new XAttribute("version", area.Key + "01"));
                gen.Add(new XElement("AREA", new XAttribute("name", area.Key),
                    new XElement("CONSIDER_YEAR_QUARTER", Year(newest) + Quarter(newest)), cmu));
                foreach (var y in area.GroupBy(v => Year(v.Version)))
                {
                    var year = new XElement("YEAR", new XAttribute("yyyy", y.Key));
                    cmu.Add(year);
                    foreach (var qu in y.GroupBy(v => Quarter(v.Version)))
                    {
                        var quarter = new XElement("QUARTER", new XAttribute("no", qu.Key));
                        year.Add(quarter);
                        int no = 0;
                        foreach (var v in qu)
                            quarter.Add(new XElement("MAP", new XAttribute("no", ++no),
                                new XElement("MAP_VERSION", v.Version),
                                new XElement("MAP_DELIVERY_DATE", Year(v.Version) + "-" + v.Version.Substring(6, 2) + "-" + v.Version.Substring(8, 2)),
                                new XElement("MAP_SIZE", (Math.Ceiling(v.Size / 102.4) / 10).ToString(CultureInfo.InvariantCulture) + "K"),
                                new XElement("MAP_FILE_SPLIT_COUNT", v.Parts.Count),
                                v.Parts.Select(p => Sum("ARCHIVE_CHECK_SUM", baseUrl + "/maps/" + p[0], p[1], p[2])),
                                v.Files.Select(f => Sum("CHECK_SUM", f[0], f[1], f[2]))));
                    }
                }
            }
            return Xml("<CODE>0</CODE><KEY>" + Des(now.Year.ToString()) + "</KEY><KEY2>" +
                Des(now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)) + "</KEY2>" + gen.ToString(SaveOptions.DisableFormatting));
        }

        static XElement Sum(string tag, string file, string md5, string size) =>
            new XElement(tag, new XElement("FILE_NAME", file), new XElement("CHECK_SUM_VALUE", md5), new XElement("SIZE", size));
        static string Year(string version) => "20" + version.Substring(4, 2);
        static string Quarter(string version) => ((int.Parse(version.Substring(6, 2)) - 1) / 3 + 1).ToString();

        // ---- 7G car service (JSON) ----
        static object Fail(int code) => new { result_code = code, result_detail = "error" };

        static object Cars(string op, HttpListenerRequest rq, string input)
        {
            var q = rq.QueryString;
            var j = rq.HttpMethod == "POST" ? JObject.Parse(input) : new JObject();
            var cards = Cards();
            Card card;
            switch (op)
            {
                case "auth":
                    byte[] lcf = Convert.FromBase64String((string)j["lcf"] ?? "");
                    if (Md5(lcf) != ((string)j["hash"] ?? "").ToLowerInvariant()) return Fail(2);
                    card = cards.FirstOrDefault(c => Lcf(c.Cid).SequenceEqual(lcf));
                    if (card == null) return Fail(1);
                    byte[] salt = Convert.FromBase64String((string)j["cid_salt"] ?? ""), full = salt.Concat(FromHex(card.Cid)).ToArray();
                    full[full.Length - 1] = 0;
                    if (Md5(full) != ((string)j["cid_hash"] ?? "").ToLowerInvariant()) return Fail(3);
                    string token = Guid.NewGuid().ToString("N");
                    File.AppendAllText(StateFile("tokens.txt"), token + "\t" + card.Cid + "\n");
                    return new { result_code = 0, result_detail = "", token };
                case "info":
                    card = ByToken(cards, q["token"]);
                    if (card == null) return Fail(1);
                    return new { result_code = 0, result_detail = "", map_all_update_term = Term(card), map_diff_update_term = Term(card) };
                case "security":
                    card = ByToken(cards, q["token"]);
                    string ver = q["map_ver"] ?? "";
                    if (card == null || !Maps.ContainsKey(ver)) return Fail(1);
                    byte[] vlf = Vlf(card.Cid, ver);
                    return new { result_code = 0, result_detail = "", vlf = Convert.ToBase64String(vlf), hash = Md5(vlf).ToUpperInvariant() };
                case "security/confirm":
                    byte[] posted = Convert.FromBase64String((string)j["vlf"] ?? "");
                    string mapVer = (string)j["map_ver"] ?? "";
                    bool ok = Maps.ContainsKey(mapVer) && Md5(posted) == ((string)j["hash"] ?? "").ToLowerInvariant()
                        && cards.Any(c => Vlf(c.Cid, mapVer).SequenceEqual(posted));
                    return ok ? new { result_code = 0, result_detail = "" } : Fail(1);
                default: // security/restore
                    byte[] cid = Convert.FromBase64String((string)j["cid"] ?? "");
                    card = cards.FirstOrDefault(c => cid.Length == 16 && FromHex(c.Cid).Take(15).SequenceEqual(cid.Take(15)));
                    if (card == null) return Fail(1);
                    byte[] rvlf = Vlf(card.Cid, card.Version);
                    return new { result_code = 0, result_detail = "", vlf = Convert.ToBase64String(rvlf), hash = Md5(rvlf).ToUpperInvariant(),
                        map_ver = card.Version, map_all_update_term = Term(card), map_diff_update_term = Term(card), fs_applied = 0 };
            }
        }

        static string Term(Card c) => c.Limit + "T23:59:59.000Z";

        static Card ByToken(List<Card> cards, string token)
        {
            if (string.IsNullOrEmpty(token) || !File.Exists(StateFile("tokens.txt"))) return null;
            string cid = File.ReadAllLines(StateFile("tokens.txt")).Select(l => l.Split('\t')).Where(p => p[0] == token).Select(p => p[1]).FirstOrDefault();
            return cards.FirstOrDefault(c => c.Cid == cid);
        }

        // ---- state and data ----
        static List<Card> Cards() => !File.Exists(StateFile("cards.txt")) ? new List<Card>() :
            File.ReadAllLines(StateFile("cards.txt")).Where(l => l.Trim() != "").Select(l => l.Split('\t'))
                .Select(p => new Card { Cid = p[0], Limit = p[1], Version = p.ElementAtOrDefault(2) ?? "", Step = p.ElementAtOrDefault(3) ?? "" }).ToList();

        static void SaveCards(List<Card> cards) =>
            File.WriteAllLines(StateFile("cards.txt"), cards.Select(c => string.Join("\t", c.Cid, c.Limit, c.Version, c.Step)));

        // 地図データ: ファイル一覧(パス, MD5, サイズ) と 分割アーカイブ(ファイル名, MD5, サイズ)
        static void LoadMaps()
        {
            string arc = StateFile("archives");
            Directory.CreateDirectory(arc);
            long partSize = long.Parse(S("PartSize"));
            foreach (string dir in Directory.GetDirectories(MapsDir))
            {
                var mv = new MapVer { Version = Path.GetFileName(dir) };
                string zip = Path.Combine(arc, mv.Version + ".zip");
                foreach (string old in Directory.GetFiles(arc, mv.Version + ".zip*")) File.Delete(old);
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string rel = f.Substring(dir.Length + 1).Replace('\\', '/');
                        long size = new FileInfo(f).Length;
                        using (var fs = File.OpenRead(f)) mv.Files.Add(new[] { rel, Md5(fs), size.ToString() });
                        mv.Size += size;
                        z.CreateEntryFromFile(f, rel);
                    }
                using (var src = File.OpenRead(zip))
                {
                    var buf = new byte[1 << 20];
                    for (int n = 1; src.Position < src.Length; n++)
                    {
                        string part = mv.Version + ".zip." + n.ToString("000");
                        long left = Math.Min(partSize, src.Length - src.Position);
                        using (var dst = File.Create(Path.Combine(arc, part)))
                            for (int r; left > 0 && (r = src.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0; left -= r) dst.Write(buf, 0, r);
                        using (var fs = File.OpenRead(Path.Combine(arc, part))) mv.Parts.Add(new[] { part, Md5(fs), fs.Length.ToString() });
                    }
                }
                File.Delete(zip);
                Maps[mv.Version] = mv;
            }
        }

        // ---- make-card ----
        static int MakeCard()
        {
            string version = S("Version"), src = Path.Combine(MapsDir, version), vol = Path.GetFullPath(S("Volume")), cid = S("Cid").ToUpperInvariant();
            if (version == "" || !Directory.Exists(src) || S("Volume") == "")
            {
                Console.Error.WriteLine("usage: make-card --version <MAP_VERSION> --volume <folder> [--cid <32 hex> | --name 7GEN] [--disk disk4] [--size <bytes>] [--limit yyyy-MM-dd] [--state <dir>] [--disks <file>]");
                return 1;
            }
            if (cid == "")
            {
                // CID: MID, OID "SD", 製品名(5文字), PRV, PSN(ボリュームパスから), MDT, CRC
                var b = new byte[16];
                b[0] = 0x03;
                Encoding.ASCII.GetBytes("SD" + (S("Name") != "" ? S("Name") : "7GEN").PadRight(5).Substring(0, 5)).CopyTo(b, 1);
                b[8] = 0x10;
                Array.Copy(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(vol)), 0, b, 9, 4);
                b[13] = 0x01; b[14] = 0x8A; b[15] = 0x01;
                cid = Hex(b);
            }
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string dst = Path.Combine(vol, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(f, dst, true);
            }
            Directory.CreateDirectory(Path.Combine(vol, "MAP"));
            File.WriteAllBytes(Path.Combine(vol, "MAP", "m7g.lcf"), Lcf(cid));
            File.WriteAllBytes(Path.Combine(vol, "MAP", "m7g.vlf"), Vlf(cid, version));
            File.WriteAllBytes(Path.Combine(vol, "LCINFO.KWI"), new byte[512]);

            string limit = S("Limit") != "" ? S("Limit") : DateTime.Today.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var cards = Cards().Where(c => c.Cid != cid).ToList();
            cards.Add(new Card { Cid = cid, Limit = limit, Version = version, Step = "make-card" });
            SaveCards(cards);

            string disks = S("Disks") != "" ? S("Disks") : Environment.GetEnvironmentVariable("STUB_DISKS") ?? "/tmp/stub-disks";
            string disk = S("Disk") != "" ? S("Disk") : "disk4";
            var lines = File.Exists(disks) ? File.ReadAllLines(disks).Where(l => l.Trim() != "" && !l.StartsWith(disk + "\t")).ToList() : new List<string>();
            lines.Add(string.Join("\t", disk, cid, S("Size") != "" ? S("Size") : "15931539456", vol));
            File.WriteAllLines(disks, lines);
            Console.WriteLine(cid);
            return 0;
        }

        // ---- crypto helpers ----
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
        static byte[] FromHex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
        static string Md5(byte[] b) { using (var m = MD5.Create()) return Hex(m.ComputeHash(b)).ToLowerInvariant(); }
        static string Md5(Stream s) { using (var m = MD5.Create()) return Hex(m.ComputeHash(s)).ToLowerInvariant(); }
        static string Md5(string s) => Md5(Encoding.ASCII.GetBytes(s));

        // サーバの秘密情報から導出 (LCF: CID, VLF/PAR: CID + 地図バージョン)
        static byte[] Derive(string label, int len)
        {
            var r = new byte[len];
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(S("Secret"))))
                for (int i = 0; i * 32 < len; i++)
                    Array.Copy(h.ComputeHash(Encoding.UTF8.GetBytes(label + "#" + i)), 0, r, i * 32, Math.Min(32, len - i * 32));
            return r;
        }
        static byte[] Lcf(string cid) => Derive("LCF|" + cid, 128);
        static byte[] Vlf(string cid, string version) => Derive("VLF|" + cid + "|" + version, 96);

        // common.DecodeKey の逆: DES-CBC-PKCS7 (key = IV = SUM) の16進
        static string Des(string text)
        {
            byte[] k = Encoding.UTF8.GetBytes(S("Sum")), p = Encoding.UTF8.GetBytes(text);
            using (var des = new DESCryptoServiceProvider { Key = k, IV = k })
            using (var enc = des.CreateEncryptor())
                return Hex(enc.TransformFinalBlock(p, 0, p.Length));
        }
    }
}

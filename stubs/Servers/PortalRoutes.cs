// Local replacement for the portal's two routes the plug-in reads: the announcements
// (duyurular.json) and the training links (linkduyurular.json) of the data folder, each a JSON
// object { "items": [...] } in the shape the plug-in's DuyuruServisi and LinkDuyuruServisi parse.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ideal.Servers
{
    public static class PortalRoutes
    {
        public static void Register(ReplacementServer server)
        {
            server.Routes["/wp-json/welrovio/v1/duyurular"] = r => Duyurular(server.DataFolder, r);
            server.Routes["/wp-json/welrovio/v1/linkduyurular"] = r => LinkDuyurular(server.DataFolder);
        }

        private static List<JObject> Items(string file)
        {
            var root = JObject.Parse(File.ReadAllText(file));
            return ((JArray)root["items"]).Cast<JObject>().ToList();
        }

        private static ServerAnswer Answer(IEnumerable<JObject> items)
        {
            return ServerAnswer.Ok(new JObject(new JProperty("items", new JArray(items))).ToString(Formatting.None));
        }

        /// <summary>
        /// Newest first by gonderi_zamani ("yyyy-MM-dd HH:mm:ss"), at most limit items (1..200,
        /// as the client clamps it; without a limit, 100).
        /// </summary>
        private static ServerAnswer Duyurular(string folder, HttpListenerRequest request)
        {
            int limit;
            if (!int.TryParse(request.QueryString["limit"], NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
                limit = 100;
            limit = Math.Max(1, Math.Min(200, limit));

            var items = Items(Path.Combine(folder, "duyurular.json"))
                .OrderByDescending(x => Zaman((string)x["gonderi_zamani"]))
                .Take(limit);
            return Answer(items);
        }

        private static DateTime Zaman(string text)
        {
            DateTime dt;
            return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
                ? dt
                : DateTime.MinValue;
        }

        /// <summary>
        /// Every link in the file's order; the client neither pages nor sorts this list.
        /// </summary>
        private static ServerAnswer LinkDuyurular(string folder)
        {
            return Answer(Items(Path.Combine(folder, "linkduyurular.json")));
        }
    }
}

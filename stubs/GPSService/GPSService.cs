// Stand-in for the care-visit GPS web service (GPSService/Service1.asmx), which can't be had here:
// a loopback HTTP server answering the three functions Client_View calls from a data file such as
// rota.xml, each answer encrypted and wrapped as the service returns it.
// Usage: GPSService 127.0.0.1:8080 rota.xml
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GPSService
{
    public class Service
    {
        const string Key = "YOUR_32_CHARACTER_AES_KEY_HERE__";
        readonly HttpListener listener = new HttpListener();
        readonly XElement data;

        public Service(string address, string dataFile)
        {
            data = XElement.Load(dataFile);
            listener.Prefixes.Add("http://" + address + "/");
            listener.Start();
        }

        public static void Main(string[] args) => new Service(args[0], args[1]).Run();

        public void Start() => new Thread(Run) { IsBackground = true }.Start();

        public void Run()
        {
            while (true)
                Answer(listener.GetContext());
        }

        void Answer(HttpListenerContext context)
        {
            // The body comes unencoded, as the app sends it: name=value pairs joined by &.
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            var function = context.Request.Url.Segments.Last();
            var payload = "";
            if (!form.TryGetValue("nProject", out var project) || project != (string)data.Attribute("ID"))
                payload = "";
            else if (function == "GetAreasIncludeProject")
                payload = string.Concat(data.Elements("AREA").Select(a => (string)a.Attribute("NAME") + ";;;"));
            else if (function == "W8NFCUsersByAreaIncludeProject")
                payload = Users(form["szArea"].Split(new[] { ":::" }, StringSplitOptions.RemoveEmptyEntries));
            else if (function == "W8RotaClientEmployeeFromToIncludeProject")
                payload = Rota(form["from"].Split(' ')[0], form["szArea"].Split(',').Select(a => a.Trim('\'')).ToArray());
            else
                context.Response.StatusCode = 404;
            var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">;;;" + Encrypt(payload) + ";;;</string>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// AES, CBC, PKCS7, the key's UTF-8 bytes and an all-zero IV, as upper-case hex.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(Key);
                return Convert.ToHexString(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), new byte[16]));
            }
        }

        /// <summary>
        /// The users whose permission sets grant one of the areas, and the sets that they name.
        /// </summary>
        string Users(string[] areas)
        {
            var granting = data.Elements("SET")
                .Where(s => s.Elements("AREA").Elements("PERMISSION").Any(p => areas.Contains((string)p.Attribute("NAME")) && (string)p.Attribute("VALUE") == "true"))
                .Select(s => (string)s.Attribute("ID")).ToList();
            var users = data.Elements("USER").Where(u => ((string)u.Attribute("SETID")).Split(',').Any(granting.Contains)).ToList();
            var sets = data.Elements("SET").Where(s => users.Any(u => ((string)u.Attribute("SETID")).Split(',').Contains((string)s.Attribute("ID"))));
            return new XElement("USERS", "", users, sets).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The day's visits and clocks of the areas' clients, per client and per employee.
        /// </summary>
        string Rota(string day, string[] areas)
        {
            var clients = data.Elements("CLIENT").Where(c => areas.Contains((string)c.Attribute("AREA"))).ToList();
            var visits = data.Elements("VISIT").Where(v => clients.Any(c => Is(c, v, "CLIENT"))).ToList();
            var clocks = data.Elements("CLOCK").Where(k => clients.Any(c => Is(c, k, "CLIENT"))).ToList();
            var employees = data.Elements("EMPLOYEE").Where(e => visits.Any(v => Is(e, v, "EMPLOYEE"))).ToList();
            return new XElement("ROTA", "",
                clients.Select(c => new XElement("CLIENT", Copy(c, "CLIENTID", "ID"), Copy(c, "TELEPHONE"), (string)c.Attribute("NAME"),
                    new XElement("CALLS", visits.Where(v => Is(c, v, "CLIENT")).Select(v =>
                    {
                        var e = employees.First(x => Is(x, v, "EMPLOYEE"));
                        return new XElement("CALL", Times(day, v), Copy(e, "EMPLOYEEID", "ID"), Copy(e, "EMPLOYEE", "NAME"), Copy(e, "TELEPHONE"), Copy(e, "MOBILE"));
                    })),
                    new XElement("CLOCKS", clocks.Where(k => Is(c, k, "CLIENT")).Select(k => Clock(day, k, Copy(k, "EMPLOYEEID", "EMPLOYEE")))))),
                employees.Select(e => new XElement("EMPLOYEE", Copy(e, "EMPLOYEEID", "ID"), Copy(e, "TELEPHONE"), Copy(e, "MOBILE"), (string)e.Attribute("NAME"),
                    new XElement("CALLS", visits.Where(v => Is(e, v, "EMPLOYEE")).Select(v =>
                    {
                        var c = clients.First(x => Is(x, v, "CLIENT"));
                        return new XElement("CALL", Times(day, v), Copy(c, "CLIENTID", "ID"), Copy(c, "CLIENT", "NAME"), Copy(c, "TELEPHONE"));
                    })),
                    new XElement("CLOCKS", clocks.Where(k => Is(e, k, "EMPLOYEE")).Select(k => Clock(day, k, Copy(k, "CLIENTID", "CLIENT"))))))
            ).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Whether the record's ID is the one that the visit or clock names in its attribute.
        /// </summary>
        static bool Is(XElement record, XElement item, string attribute) => (string)record.Attribute("ID") == (string)item.Attribute(attribute);

        static XAttribute Copy(XElement from, string name, string source = null) => new XAttribute(name, (string)from.Attribute(source ?? name));

        static object[] Times(string day, XElement visit) =>
            new[] { At(day, "START", visit.Attribute("START").Value), At(day, "END", visit.Attribute("END").Value) };

        static XElement Clock(string day, XElement clock, XAttribute whose) =>
            new XElement("CLOCK", At(day, "START", clock.Attribute("TIME").Value), whose, Copy(clock, "DIRECTION"));

        /// <summary>
        /// CALLSTART or CALLEND, the day's date and the time, and CALLPOSSTART or CALLPOSEND, its minutes.
        /// </summary>
        static object[] At(string day, string which, string time) =>
            new object[] { new XAttribute("CALL" + which, day + " " + time + ":00"), new XAttribute("CALLPOS" + which, Minutes(time)) };

        /// <summary>
        /// Minutes since midnight of a time such as 09:30.
        /// </summary>
        static int Minutes(string time) => int.Parse(time.Split(':')[0]) * 60 + int.Parse(time.Split(':')[1]);
    }
}

// Stand-in for the image archive's DICOMweb services, the Viewer Service's download audit log and the Dcm Api storage
// that the cardiology analysis plug-ins (024) use. WADO-RS answers a study, series or instance as multipart/related
// DICOM, made on the fly from the studies described in data/dicomweb/studies.json (tiny Part 10 files, 8x8 pixels);
// STOW-RS keeps the DICOM file posted to it; the audit log keeps one line per study download; the GPI storage keeps the
// result files posted to it. What is posted lands under uploads/ beside the server; a GET on a storage path lists or
// reads it. Each call needs the bearer token.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class DicomWeb
    {
        private const string ExplicitVrLittleEndian = "1.2.840.10008.1.2.1";

        public static string UploadPath(params string[] parts) =>
            Path.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory, "uploads" }.Concat(parts).ToArray());

        // GET {Wado-RS}/studies/{study}[/series/{series}[/instances/{instance}]]
        public static void Wado(HttpListenerContext context, string rest)
        {
            if (!Settings.Authorized(context))
                return;
            var path = rest.Trim('/').Split('/');
            var ok = path.Length >= 2 && path.Length % 2 == 0 && path[0] == "studies"
                && (path.Length < 4 || path[2] == "series") && (path.Length < 6 || path[4] == "instances") && path.Length <= 6;
            // Instances are built only from studies.json, so files posted to Stow are never served
            // back here, unlike a DICOMweb archive, where a stored instance can then be retrieved
            // through WADO-RS.
            var study = ok ? JArray.Parse(File.ReadAllText(HttpServer.DataPath("dicomweb", "studies.json")))
                .OfType<JObject>().FirstOrDefault(s => (string)s["StudyUID"] == path[1]) : null;
            var files = study == null ? new byte[0][] : study["Series"].OfType<JObject>()
                .Where(s => path.Length < 4 || (string)s["SeriesUID"] == path[3])
                .SelectMany(s => s["Instances"].Values<string>().Select((uid, i) => new { s, uid, i }))
                .Where(x => path.Length < 6 || x.uid == path[5])
                .Select(x => Instance(study, x.s, x.uid, x.i + 1)).ToArray();
            if (files.Length == 0)
            {
                HttpServer.Send(context, 404, "No such study, series or instance: " + rest);
                return;
            }

            var boundary = "HTTP" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            foreach (var file in files)
            {
                var head = Encoding.ASCII.GetBytes($"--{boundary}\r\nContent-Type: application/dicom\r\nContent-Length: {file.Length}\r\n\r\n");
                body.Write(head, 0, head.Length);
                body.Write(file, 0, file.Length);
                body.Write(new byte[] { 13, 10 }, 0, 2);
            }
            var end = Encoding.ASCII.GetBytes($"--{boundary}--\r\n");
            body.Write(end, 0, end.Length);
            HttpServer.Send(context, 200, $"multipart/related; type=\"application/dicom\"; boundary={boundary}", body.ToArray());
        }

        // POST {Stow-RS}/studies with one DICOM Part 10 file as the body.
        public static void Stow(HttpListenerContext context, string rest)
        {
            if (!Settings.Authorized(context))
                return;
            var data = ReadBody(context);
            if (data.Length < 132 || Encoding.ASCII.GetString(data, 128, 4) != "DICM")
            {
                HttpServer.Send(context, 415, "Not a DICOM Part 10 file");
                return;
            }
            var name = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N") + ".dcm";
            Directory.CreateDirectory(UploadPath("stow"));
            File.WriteAllBytes(UploadPath("stow", name), data);
            HttpServer.SendJson(context, 200, new JObject { ["Stored"] = name });
        }

        // GET {Viewer Service}/auditLog/studyDownload?StudyUid&Workstation&ObjectNum&Integration&SynapseUserId
        public static void AuditStudyDownload(HttpListenerContext context, string rest)
        {
            if (!Settings.Authorized(context))
                return;
            var q = context.Request.QueryString;
            Directory.CreateDirectory(UploadPath());
            File.AppendAllText(UploadPath("audit.log"),
                $"{DateTime.UtcNow:o}\t{q["StudyUid"]}\t{q["Workstation"]}\t{q["ObjectNum"]}\t{q["Integration"]}\t{q["SynapseUserId"]}\n");
            HttpServer.Send(context, 200, "");
        }

        // POST /api/dcm/storage/{path} keeps the body as that file; GET lists a folder or reads a file.
        public static void Storage(HttpListenerContext context, string rest)
        {
            if (!Settings.Authorized(context))
                return;
            var parts = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == ".." || p == "." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                HttpServer.Send(context, 400, "Bad path: " + rest);
                return;
            }
            var target = UploadPath(new[] { "storage" }.Concat(parts).ToArray());
            if (context.Request.HttpMethod == "POST")
            {
                if (parts.Length == 0)
                {
                    HttpServer.Send(context, 400, "No file name");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, ReadBody(context));
                HttpServer.Send(context, 201, "");
            }
            else if (Directory.Exists(target))
                HttpServer.SendJson(context, 200, Directory.GetFileSystemEntries(target).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            else if (File.Exists(target))
                HttpServer.Send(context, 200, "application/octet-stream", File.ReadAllBytes(target));
            else
                HttpServer.Send(context, 404, "Not found: " + rest);
        }

        private static byte[] ReadBody(HttpListenerContext context)
        {
            using (var memory = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>One instance as a DICOM Part 10 file (explicit VR little endian), 8x8 8-bit pixels.</summary>
        public static byte[] Instance(JObject study, JObject series, string sopInstanceUid, int number)
        {
            var sopClass = (string)series["SOPClassUID"];
            var meta = new MemoryStream();
            var w = new BinaryWriter(meta);
            Element(w, 0x0002, 0x0001, "OB", new byte[] { 0, 1 });
            Element(w, 0x0002, 0x0002, "UI", sopClass);
            Element(w, 0x0002, 0x0003, "UI", sopInstanceUid);
            Element(w, 0x0002, 0x0010, "UI", ExplicitVrLittleEndian);
            var metaBytes = meta.ToArray();

            var file = new MemoryStream();
            w = new BinaryWriter(file);
            w.Write(new byte[128]);
            w.Write(Encoding.ASCII.GetBytes("DICM"));
            Element(w, 0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)metaBytes.Length));
            w.Write(metaBytes);
            Element(w, 0x0008, 0x0016, "UI", sopClass);
            Element(w, 0x0008, 0x0018, "UI", sopInstanceUid);
            Element(w, 0x0008, 0x0050, "SH", (string)study["AccessionNumber"]);
            Element(w, 0x0008, 0x0060, "CS", (string)series["Modality"]);
            Element(w, 0x0010, 0x0010, "PN", (string)study["PatientName"]);
            Element(w, 0x0010, 0x0020, "LO", (string)study["PatientID"]);
            Element(w, 0x0020, 0x000D, "UI", (string)study["StudyUID"]);
            Element(w, 0x0020, 0x000E, "UI", (string)series["SeriesUID"]);
            Element(w, 0x0020, 0x0013, "IS", number.ToString());
            Element(w, 0x0028, 0x0002, "US", BitConverter.GetBytes((ushort)1));
            Element(w, 0x0028, 0x0004, "CS", "MONOCHROME2");
            Element(w, 0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)8));
            Element(w, 0x0028, 0x0011, "US", BitConverter.GetBytes((ushort)8));
            Element(w, 0x0028, 0x0100, "US", BitConverter.GetBytes((ushort)8));
            Element(w, 0x0028, 0x0101, "US", BitConverter.GetBytes((ushort)8));
            Element(w, 0x0028, 0x0102, "US", BitConverter.GetBytes((ushort)7));
            Element(w, 0x0028, 0x0103, "US", BitConverter.GetBytes((ushort)0));
            Element(w, 0x7FE0, 0x0010, "OB", Enumerable.Range(0, 64).Select(i => (byte)((i % 8 + i / 8) * 16 + number)).ToArray());
            return file.ToArray();
        }

        private static void Element(BinaryWriter w, ushort group, ushort element, string vr, string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value ?? "");
            if (bytes.Length % 2 == 1)
                bytes = bytes.Concat(new[] { vr == "UI" ? (byte)0 : (byte)' ' }).ToArray();
            Element(w, group, element, vr, bytes);
        }

        private static void Element(BinaryWriter w, ushort group, ushort element, string vr, byte[] value)
        {
            w.Write(group);
            w.Write(element);
            w.Write(Encoding.ASCII.GetBytes(vr));
            if (vr == "OB")
            {
                w.Write((ushort)0);
                w.Write((uint)value.Length);
            }
            else
                w.Write((ushort)value.Length);
            w.Write(value);
        }
    }
}

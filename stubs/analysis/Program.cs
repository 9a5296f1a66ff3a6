// Stand-in for the cardiology analysis programs that the CV plug-ins (024) start: Cedars-Sinai's Cardiac Suite
// (qxs.exe), Pie Medical's CAAS (Caas.exe) and TomTec's ImageCom (ImageCom.exe), whole host programs that are not
// rebuilt. It takes each vendor's command line as the plug-in builds it, reads the DICOM files it is given, and leaves
// in the exchange folder a result file of the kind that vendor's plug-in recognises, listing each input file with its
// size and study UID. The abort commands (/FORCE_QUIT, /command exit) end it at once.
//   Cedars:  -qca|-qbs -noarg -xmlresults -geom T:L:W:H -indir DIR -resultdir DIR -savedir DIR -tr LANG
//   Pie:     "file" [frame] ... /SET:ExportDefaultPath=DIR /SET:NumericalResultsDefaultSavePath=DIR
//   TomTec:  /file ImageComLaunch.xml /mmtexport DIR
// "--register <plug-in name>..." does what each plug-in's settings page does when this program is chosen: it writes
// this program's path as the Program of each named plug-in instance (e.g. "Cardio - Pie") in the user's registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Xml.Linq;
using Dravonor.Synapse.Agent.Helper;
using Microsoft.Win32;

namespace Analysis
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length > 0 && args[0] == "--register")
                    Register(args.Skip(1));
                else if (args.Contains("/FORCE_QUIT") || args.Length == 2 && args[0] == "/command" && args[1] == "exit")
                    return 0;
                else if (args.Contains("-resultdir"))
                    Cedars(args);
                else if (args.Contains("/mmtexport"))
                    TomTec(args);
                else if (args.Any(a => a.StartsWith("/SET:")))
                    Pie(args);
                else
                {
                    Console.Error.WriteLine("Unknown command line: " + string.Join(" ", args));
                    return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }

        private static void Register(IEnumerable<string> plugIns)
        {
            foreach (var name in plugIns)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns + "\\" + name))
                    key.SetValue("Program", Assembly.GetExecutingAssembly().Location);
                Console.WriteLine($@"HKCU\{RegistryKeys.PlugIns}\{name}: Program={Assembly.GetExecutingAssembly().Location}");
            }
        }

        private static string After(string[] args, string name) => args[Array.IndexOf(args, name) + 1];

        private static void Cedars(string[] args)
        {
            var inputs = Directory.GetFiles(After(args, "-indir"), "*", SearchOption.AllDirectories);
            var root = new XElement("CedarsXMLResults",
                new XAttribute("Program", args[0].TrimStart('-')), new XAttribute("Language", After(args, "-tr")), Inputs(inputs));
            // The plug-in looks for the tag on the first line, so no XML declaration comes before it.
            Save(Path.Combine(After(args, "-resultdir"), "CedarsResults.xml"), root.ToString(SaveOptions.DisableFormatting));
        }

        private static void Pie(string[] args)
        {
            var inputs = args.Where(a => !a.StartsWith("/SET:") && !a.All(char.IsDigit)).ToArray();
            string Set(string name) => args.First(a => a.StartsWith("/SET:" + name + "=")).Substring(name.Length + 6);
            var root = new XElement("PieMedicalImaging", new XAttribute("Application", "CAAS"), Inputs(inputs));
            // The plug-in reads the root tag from the second line.
            Save(Path.Combine(Set("NumericalResultsDefaultSavePath"), "CaasResults.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root);
            if (inputs.Length > 0)
                Save(Path.Combine(Set("ExportDefaultPath"), "CaasExport.dcm"), File.ReadAllBytes(inputs[0]));
        }

        private static void TomTec(string[] args)
        {
            var launch = XDocument.Load(After(args, "/file"));
            var inputs = launch.Descendants("IMAGE").Select(i => (string)i.Attribute("FileName")).ToArray();
            var root = new XElement("TT_XML_DATACONTAINER",
                new XAttribute("StudyUID", (string)launch.Descendants("STUDY").First().Attribute("StudyUID") ?? ""), Inputs(inputs));
            Save(Path.Combine(After(args, "/mmtexport"), "ImageComResults.xml"), root.ToString());
        }

        private static IEnumerable<XElement> Inputs(IEnumerable<string> files) =>
            files.Select(f => new XElement("Input", new XAttribute("File", Path.GetFileName(f)),
                new XAttribute("Bytes", new FileInfo(f).Length), new XAttribute("StudyInstanceUID", StudyUid(f) ?? "")));

        /// <summary>The (0020,000D) value of an explicit VR little endian DICOM file, if there is one.</summary>
        private static string StudyUid(string file)
        {
            var data = File.ReadAllBytes(file);
            var tag = new byte[] { 0x20, 0, 0x0D, 0, (byte)'U', (byte)'I' };
            for (var i = 132; i + 8 <= data.Length; i++)
            {
                if (tag.Where((b, k) => data[i + k] == b).Count() == tag.Length)
                {
                    int length = BitConverter.ToUInt16(data, i + 6);
                    return i + 8 + length <= data.Length ? Encoding.ASCII.GetString(data, i + 8, length).TrimEnd('\0', ' ') : null;
                }
            }
            return null;
        }

        private static void Save(string path, string text) => Save(path, Encoding.UTF8.GetBytes(text));

        private static void Save(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
            Console.WriteLine("Wrote " + path);
        }
    }
}

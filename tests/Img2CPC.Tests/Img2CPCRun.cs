using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Img2CPC.Tests
{
    // A fresh temporary folder where the tests draw images and run the built Img2CPC.exe as its
    // own process, under mono where the platform is not Windows, as its users run it.
    class Img2CPCRun : IDisposable
    {
        static readonly string BuiltExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Img2CPC.exe");

        // The pens of the config built beside Img2CPC.exe.
        public static readonly Color[] Palette = XDocument.Load(BuiltExe + ".config").Descendants("add")
            .Single(e => (string)e.Attribute("key") == "PaletteColors").Attribute("value").Value.Split('#')
            .Select(c => c.Split(',').Select(int.Parse).ToArray())
            .Select(c => Color.FromArgb(c[0], c[1], c[2])).ToArray();

        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "img2cpc-" + Guid.NewGuid().ToString("N"))).FullName;
        string _exe = BuiltExe;

        // Draws an image of the given pens, row after row, and saves it as a PNG.
        public void Draw(string name, int width, params int[] pens)
        {
            using (Bitmap bmp = new Bitmap(width, pens.Length / width))
            {
                for (int i = 0; i < pens.Length; i++)
                    bmp.SetPixel(i % width, i / width, Palette[pens[i]]);

                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, name)));
                bmp.Save(Path.Combine(Dir, name), ImageFormat.Png);
            }
        }

        // Runs a copy of Img2CPC.exe whose config holds the given settings.
        public void Configure(string transparentColor, string paletteColors)
        {
            _exe = Path.Combine(Dir, "Img2CPC.exe");
            File.Copy(BuiltExe, _exe);
            new XDocument(new XElement("configuration", new XElement("appSettings",
                new XElement("add", new XAttribute("key", "TransparentColor"), new XAttribute("value", transparentColor)),
                new XElement("add", new XAttribute("key", "PaletteColors"), new XAttribute("value", paletteColors)))))
                .Save(_exe + ".config");
        }

        // Runs the program in the folder and returns what it printed.
        public string Run(params string[] args)
        {
            string quoted = String.Join(" ", args.Select(a => "\"" + a + "\""));
            bool mono = Environment.OSVersion.Platform != PlatformID.Win32NT;
            ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : _exe, mono ? "\"" + _exe + "\" " + quoted : quoted);
            psi.WorkingDirectory = Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;

            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Replace("\r\n", "\n");
            }
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Dir, name)).Replace("\r\n", "\n");
        }

        public bool Has(string name)
        {
            return File.Exists(Path.Combine(Dir, name));
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}

/*
 * Tests reading shortcut targets from hand-built shell link files. Each test instance makes its
 * own temporary folder and deletes it afterwards. When a file cannot be read as a link with local
 * path info, the resolver hands back the input path itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace QuickStartGadget {
    public class ShortcutTests : IDisposable {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "qsg-lnk-" + Guid.NewGuid().ToString("N"));

        public ShortcutTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// A shell link with an ID list and a LinkInfo; ANSI fields only, or with Unicode ones too.
        /// </summary>
        private string Write(string name, byte flags, string ansiBase, string ansiSuffix, string wideBase = null, string wideSuffix = null) {
            return WriteShortcut(Path.Combine(folder, name), flags, ansiBase, ansiSuffix, wideBase, wideSuffix);
        }

        /// <summary>
        /// Builds a 0x4C-byte header with the link flags at offset 0x14, a 4-byte ID list, and then
        /// the LinkInfo fields and strings. The strings' offsets count from the LinkInfo start:
        /// with "C:\Tools\" the base path sits at 28 and the suffix at 38. Supplying wide strings
        /// enlarges the LinkInfo header from 0x1C to 0x24 to carry the two Unicode offsets.
        /// </summary>
        internal static string WriteShortcut(string path, byte flags, string ansiBase, string ansiSuffix, string wideBase = null, string wideSuffix = null) {
            int header = wideBase == null ? 0x1C : 0x24;
            byte[][] strings = { Encoding.ASCII.GetBytes(ansiBase + "\0"), Encoding.ASCII.GetBytes(ansiSuffix + "\0"), Encoding.Unicode.GetBytes(wideBase + "\0"), Encoding.Unicode.GetBytes(wideSuffix + "\0") };
            int[] at = { header, header + strings[0].Length, header + strings[0].Length + strings[1].Length, header + strings[0].Length + strings[1].Length + strings[2].Length };
            int[] fields = { 0, header, 1, 0, at[0], 0, at[1], at[2], at[3] };
            List<byte> data = new List<byte>(new byte[0x4C]) { 4, 0, 0xAA, 0xBB, 0xCC, 0xDD };
            data[0] = 0x4C;
            data[0x14] = flags;
            foreach (int field in fields.Take(header / 4)) data.AddRange(BitConverter.GetBytes(field));
            // Only the ANSI pair is appended unless wide strings were given.
            foreach (byte[] text in strings.Take(wideBase == null ? 2 : 4)) data.AddRange(text);
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }

        [Fact]
        public void ShortcutTargetIsReadFromTheLinkFile() {
            Assert.Equal(@"C:\Tools\app.exe", ShellTools.ResolveShortcut(Write("ansi.lnk", 3, @"C:\Tools\", "app.exe")));
            // When Unicode fields are present, they are used over the "?" ANSI placeholders. The
            // upper-case ".LNK" still counts as a shortcut.
            Assert.Equal(@"C:\Übung\Tool.exe", ShellTools.ResolveShortcut(Write("wide.LNK", 3, "?", "?", @"C:\Übung\", "Tool.exe")));
            // Flags 1 leave out the LinkInfo, so the resolver cannot find a target and returns the
            // link path.
            string noInfo = Write("noinfo.lnk", 1, @"C:\Tools\", "app.exe");
            Assert.Equal(noInfo, ShellTools.ResolveShortcut(noInfo));
            string broken = Path.Combine(folder, "broken.lnk");
            File.WriteAllBytes(broken, new byte[] { 0x4C, 0, 0, 0, 1 });
            Assert.Equal(broken, ShellTools.ResolveShortcut(broken));
            // The content is a valid link, but a non-.lnk extension is returned unchanged.
            string plain = Write("plain.txt", 3, @"C:\Tools\", "app.exe");
            Assert.Equal(plain, ShellTools.ResolveShortcut(plain));
            Assert.Equal("", ShellTools.ResolveShortcut(null));
        }
    }
}

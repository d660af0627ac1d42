/*
 * Adds a subtitle-download submenu to the shell context menu for one selected video file and runs
 * a helper program when an entry is picked. OnInitialize accepts only single-file selections.
 * OnGetMenuItems checks the file's extension against a list of video formats and builds three
 * language submenus with embedded icons. OnExecuteMenuItem maps the chosen verb to a language
 * number and a mode, hashes the file, and starts PerfectMatch.exe from the assembly's own folder
 * with the hash, the path and those two values.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;

namespace Legendas230 {
    /// <summary>
    /// Shell extension class exposed to COM under this Guid; the two COM registration functions at
    /// the end register it with the shell.
    /// </summary>
    [Guid("08940FAF-34C4-4E6E-8BD4-18C128696403"), TargetExtension("*", false)]
    [ComVisible(true)]
    public class Legendas230 : ContextMenuExtension {
        public Legendas230() {
        }

        /// <summary>
        /// Returning true only when exactly one item is selected lets the menu logic read
        /// TargetFiles index 0 without checking the count.
        /// </summary>
        protected override bool OnInitialize() {
            return (TargetFiles.Length == 1);
        }

        protected override void OnGetMenuItems(GetMenuitemsEventArgs e) {
            string[] extensions = { ".3g2", ".3gp", ".3gp2", ".3gpp", ".60d", ".ajp", ".asf", ".asx", ".avchd", ".avi", ".bik", ".bix", ".box", ".cam", ".dat", ".divx", ".dmf", ".dv", ".dvr-ms", ".evo", ".flc", ".fli", ".flic", ".flv", ".flx", ".gvi", ".gvp", ".h264", ".m1v", ".m2p", ".m2ts", ".m2v", ".m4e", ".m4v", ".mjp", ".mjpeg", ".mjpg", ".mkv", ".moov", ".mov", ".movhd", ".movie", ".movx", ".mp4", ".mpe", ".mpeg", ".mpg", ".mpv", ".mpv2", ".mxf", ".nsv", ".nut", ".ogg", ".ogm", ".omf", ".ps", ".qt", ".ram", ".rm", ".rmvb", ".swf", ".ts", ".vfw", ".vid", ".video", ".viv", ".vivo", ".vob", ".vro", ".wm", ".wmv", ".wmx", ".wrap", ".wvx", ".wx", ".x264", ".xvid" };
            // ToLower makes the check case-insensitive, so "MOVIE.AVI" matches ".avi"; a file with
            // no extension yields an empty string, which is not in the list, so no menu is added.
            string ext = Path.GetExtension(TargetFiles.GetValue(0).ToString()).ToLower();
            if (Array.IndexOf(extensions, ext) >= 0) {
                // Walks backwards so that removing item i does not shift the indices of items not
                // yet visited; any item whose caption equals one of the four strings is removed
                // before the new entries are added.
                for (int i = e.Menu.ItemCount - 1; i >= 0; i--) {
                    if ((e.Menu.Getitem(i).Caption == "Buscar legendas") || (e.Menu.Getitem(i).Caption == "Baixar melhores legendas (Brasil)") || (e.Menu.Getitem(i).Caption == "Baixar melhores legendas (Portugal)") || (e.Menu.Getitem(i).Caption == "Baixar melhores legendas (Inglês)")) {
                        e.Menu.RemoveItem(i);
                    }
                }

                ShellMenuItem rootMenu;
                ShellMenuItem item;

                // A null caption plus Separator sets off the block of added entries; a matching
                // separator is added after the last language.
                rootMenu = e.Menu.AddItem(null);
                rootMenu.Separator = true;

                rootMenu = e.Menu.AddItem("Baixar legendas em português (Brasil)", "menu_legendas_brasil", "Baixar melhores legendas (Brasil)");
                // Each language loads its own embedded bitmap and uses it for the parent entry and
                // both child entries; it is disposed only after the last SetBitmap for that
                // language.
                Stream myStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Legendas230.portuguese-br.bmp");
                Bitmap bmp = new Bitmap(myStream);
                // White pixels in the bitmap are treated as transparent.
                bmp.MakeTransparent(Color.White);
                rootMenu.SetBitmap(bmp);
                rootMenu.HasSubMenu = true;

                item = rootMenu.SubMenu.AddItem("Melhor legenda", "sub_menu_legendas_brasil_melhor_legenda", "Melhor legenda");
                item.SetBitmap(bmp);

                item = rootMenu.SubMenu.AddItem("Top 10", "sub_menu_legendas_brasil_top_10", "Top 10");
                item.SetBitmap(bmp);

                rootMenu = e.Menu.AddItem("Baixar legendas em português (Europa)", "menu_legendas_portugal", "Baixar melhores legendas (Portugal)");
                // Releases the previous language's stream and bitmap before loading the next one;
                // the last pair is released after the closing separator.
                myStream.Close();
                bmp.Dispose();
                myStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Legendas230.portuguese.bmp");
                bmp = new Bitmap(myStream);
                bmp.MakeTransparent(Color.White);
                rootMenu.SetBitmap(bmp);
                rootMenu.HasSubMenu = true;

                item = rootMenu.SubMenu.AddItem("Melhor legenda", "sub_menu_legendas_europa_melhor_legenda", "Melhor legenda");
                item.SetBitmap(bmp);

                item = rootMenu.SubMenu.AddItem("Top 10", "sub_menu_legendas_europa_top_10", "Top 10");
                item.SetBitmap(bmp);

                rootMenu = e.Menu.AddItem("Baixar legendas em Inglês", "menu_legendas_ingles", "Baixar melhores legendas (Inglês)");
                myStream.Close();
                bmp.Dispose();
                myStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Legendas230.english.bmp");
                bmp = new Bitmap(myStream);
                bmp.MakeTransparent(Color.White);
                rootMenu.SetBitmap(bmp);
                rootMenu.HasSubMenu = true;

                item = rootMenu.SubMenu.AddItem("Melhor legenda", "sub_menu_legendas_ingles_melhor_legenda", "Melhor legenda");
                item.SetBitmap(bmp);

                item = rootMenu.SubMenu.AddItem("Top 10", "sub_menu_legendas_ingles_top_10", "Top 10");
                item.SetBitmap(bmp);

                rootMenu = e.Menu.AddItem(null);
                rootMenu.Separator = true;

                myStream.Close();
                bmp.Dispose();
            }
        }

        protected override bool OnExecuteMenuItem(ExecuteItemEventArgs e) {
            // CodeBase is a file URI for the assembly; UriBuilder.Path plus unescaping turns it
            // into a local path, for example converting %20 back to a space, so the directory of
            // the DLL can be found.
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);

            // Each verb differs only in the trailing arguments: 6, 36 or 14 per language, followed
            // by "melhor" or "top".
            switch (e.MenuItem.Verb) {
                case "sub_menu_legendas_brasil_melhor_legenda":
                    try {
                        // Spaces are replaced with asterisks so the path forms a single token in
                        // the space-separated argument string.
                        string filename = TargetFiles.GetValue(0).ToString().Replace(" ", "*");
                        // The arguments are the 16-character hex hash, the path with asterisks and
                        // the two trailing values; any exception from opening, reading or
                        // launching falls into the catch below.
                        Process.Start(Path.GetDirectoryName(path) + "\\PerfectMatch.exe", ToHexadecimal(ComputeMovieHash(TargetFiles.GetValue(0).ToString())) + " " + filename + " 6 melhor");
                    }
                    catch {
                        MessageBox.Show("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Application.Exit();
                    }
                    break;

                case "sub_menu_legendas_europa_melhor_legenda":
                    try {
                        string filename = TargetFiles.GetValue(0).ToString().Replace(" ", "*");
                        Process.Start(Path.GetDirectoryName(path) + "\\PerfectMatch.exe", ToHexadecimal(ComputeMovieHash(TargetFiles.GetValue(0).ToString())) + " " + filename + " 36 melhor");
                    }
                    catch {
                        MessageBox.Show("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Application.Exit();
                    }
                    break;

                case "sub_menu_legendas_ingles_melhor_legenda":
                    try {
                        string filename = TargetFiles.GetValue(0).ToString().Replace(" ", "*");
                        Process.Start(Path.GetDirectoryName(path) + "\\PerfectMatch.exe", ToHexadecimal(ComputeMovieHash(TargetFiles.GetValue(0).ToString())) + " " + filename + " 14 melhor");
                    }
                    catch {
                        MessageBox.Show("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Application.Exit();
                    }
                    break;

                case "sub_menu_legendas_brasil_top_10":
                    try {
                        string filename = TargetFiles.GetValue(0).ToString().Replace(" ", "*");
                        Process.Start(Path.GetDirectoryName(path) + "\\PerfectMatch.exe", ToHexadecimal(ComputeMovieHash(TargetFiles.GetValue(0).ToString())) + " " + filename + " 6 top");
                    }
                    catch {
                        MessageBox.Show("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Application.Exit();
                    }
                    break;

                case "sub_menu_legendas_europa_top_10":
                    try {
                        string filename = TargetFiles.GetValue(0).ToString().Replace(" ", "*");
                        Process.Start(Path.GetDirectoryName(path) + "\\PerfectMatch.exe", ToHexadecimal(ComputeMovieHash(TargetFiles.GetValue(0).ToString())) + " " + filename + " 36 top");
                    }
                    catch {
                        MessageBox.Show("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Application.Exit();
                    }
                    break;

                case "sub_menu_legendas_ingles_top_10":
                    try {
                        string filename = TargetFiles.GetValue(0).ToString().Replace(" ", "*");
                        Process.Start(Path.GetDirectoryName(path) + "\\PerfectMatch.exe", ToHexadecimal(ComputeMovieHash(TargetFiles.GetValue(0).ToString())) + " " + filename + " 14 top");
                    }
                    catch {
                        MessageBox.Show("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", "Informação", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Application.Exit();
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Hash value starting from the file length, plus every 8-byte word of the first 64 KiB and
        /// of the last 64 KiB, summed as little-endian Int64 values and allowed to wrap on
        /// overflow.
        /// </summary>
        private static byte[] ComputeMovieHash(Stream input) {
            long lhash, streamsize;
            streamsize = input.Length;
            lhash = streamsize;

            long i = 0;
            byte[] buffer = new byte[sizeof(long)];
            // 65536 / 8 = 8192 reads at most; the loop also ends when Read returns 0 at end of
            // stream.
            while (i < 65536 / sizeof(long) && (input.Read(buffer, 0, sizeof(long)) > 0)) {
                i++;
                lhash += BitConverter.ToInt64(buffer, 0);
            }

            // For a 100,000-byte file the second pass starts at 34,464, overlapping the first; for
            // a file of 64 KiB or less it starts at 0 and the same bytes are added twice.
            input.Position = Math.Max(0, streamsize - 65536);

            i = 0;
            while (i < 65536 / sizeof(long) && (input.Read(buffer, 0, sizeof(long)) > 0)) {
                i++;
                lhash += BitConverter.ToInt64(buffer, 0);
            }

            input.Close();
            byte[] result = BitConverter.GetBytes(lhash);
            // Reversing the little-endian bytes puts the most significant byte first, so the hex
            // string reads as the number itself.
            Array.Reverse(result);

            return result;
        }

        /// <summary>
        /// Opens the file for reading and hands the stream to the stream overload; a missing or
        /// locked file throws here, which the menu handler catches.
        /// </summary>
        private static byte[] ComputeMovieHash(string filename) {
            using (Stream input = File.OpenRead(filename)) {
                return ComputeMovieHash(input);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so the 8-byte hash always yields 16
        /// characters, e.g. byte 10 becomes "0a".
        /// </summary>
        private static string ToHexadecimal(byte[] bytes) {
            var hexBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++) {
                hexBuilder.Append(bytes[i].ToString("x2"));
            }

            return hexBuilder.ToString();
        }

        #region COM Registration
        /// <summary>
        /// Runs when the assembly is registered for COM and registers the extension class with the
        /// shell; UnRegister below undoes it.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t) {
            ContextMenuExtension.RegisterExtension(typeof(Legendas230));
        }

        [ComUnregisterFunction]
        public static void UnRegister(Type t) {
            ContextMenuExtension.UnRegisterExtension(typeof(Legendas230));
        }
        #endregion
    }
}

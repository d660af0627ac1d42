/*
 * Checks the menu that Legendas230 builds by calling Initialize and GetMenuItems in this process,
 * as Explorer's BuildMenu does, but on a menu the test supplies, so that items already present can
 * be seeded. Captions flattens a menu to its captions, with "-" for separators. Entries is what
 * the extension adds for one video: three language entries between two separators. The tests cover
 * those entries and their submenus, empty menus for two files or a non-video extension, the
 * removal of older entries, and the warning box shown when the clicked file can't be read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LogicNP.EZShellExtensions;
using Xunit;
using Extension = Legendas230.Legendas230;

namespace Legendas230.Tests {
    /// <summary>The extension driven in this process through the host calls, as Explorer drives it.</summary>
    public class MenuTests {
        /// <summary>
        /// When Initialize returns false, the menu comes back untouched, so its item count shows
        /// whether the extension accepted the selection.
        /// </summary>
        private static ShellMenu Menu(ShellMenu menu, params string[] files) {
            Extension extension = new Extension();
            if (extension.Initialize(files)) {
                extension.GetMenuItems(menu);
            }
            return menu;
        }

        private static string[] Captions(ShellMenu menu) {
            return Enumerable.Range(0, menu.ItemCount).Select(i => menu.Getitem(i).Separator ? "-" : menu.Getitem(i).Caption).ToArray();
        }

        private static readonly string[] Entries = { "-", "Baixar legendas em português (Brasil)", "Baixar legendas em português (Europa)", "Baixar legendas em Inglês", "-" };

        [Fact]
        public void VideoFileGetsTheThreeLanguageEntries() {
            ShellMenu menu = Menu(new ShellMenu(), "filme.mkv");
            Assert.Equal(Entries, Captions(menu));
            string[] languages = { "brasil", "europa", "ingles" };
            for (int i = 0; i < 3; i++) {
                // Index i + 1 skips the leading separator, so items 1 to 3 are Brasil, Europa and
                // Inglês, in that order.
                ShellMenuItem entry = menu.Getitem(i + 1);
                Assert.NotNull(entry.Bitmap);
                Assert.True(entry.HasSubMenu);
                Assert.Equal(new[] { "Melhor legenda", "Top 10" }, Captions(entry.SubMenu));
                Assert.Equal("sub_menu_legendas_" + languages[i] + "_melhor_legenda", entry.SubMenu.Getitem(0).Verb);
                Assert.Equal("sub_menu_legendas_" + languages[i] + "_top_10", entry.SubMenu.Getitem(1).Verb);
                Assert.NotNull(entry.SubMenu.Getitem(1).Bitmap);
            }
        }

        [Fact]
        public void TwoSelectedFilesGetNoMenu() {
            // Both files are videos, yet the test expects no items, so only a single selected file
            // gets the entries.
            Assert.Equal(0, Menu(new ShellMenu(), "a.avi", "b.avi").ItemCount);
        }

        [Theory]
        [InlineData("notas.txt", 0)]
        [InlineData("FILME.AVI", 5)]
        public void OnlyVideoExtensionsInAnyCaseGetEntries(string file, int count) {
            // The uppercase FILME.AVI gets all five items of Entries, so the extension check
            // ignores case, while notas.txt gets none.
            Assert.Equal(count, Menu(new ShellMenu(), file).ItemCount);
        }

        [Fact]
        public void OldEntriesAreRemovedAndOthersStay() {
            ShellMenu menu = new ShellMenu();
            foreach (string caption in new[] { "Abrir", "Buscar legendas", "Baixar melhores legendas (Brasil)", "Baixar melhores legendas (Portugal)", "Baixar melhores legendas (Inglês)", "Propriedades" }) {
                menu.AddItem(caption);
            }
            // The three older captions are removed, the other items keep their order, and the new
            // entries are appended after them.
            Assert.Equal(new[] { "Abrir", "Propriedades" }.Concat(Entries), Captions(Menu(menu, "filme.avi")));
        }

        [Fact]
        public void UnreadableFileShowsTheWarning() {
            // Getitem(1) is the Brasil entry, and item 0 of its submenu is Melhor legenda; the
            // file does not exist, so the click cannot read the video.
            ShellMenuItem item = Menu(new ShellMenu(), Path.Combine(Path.GetTempPath(), "nao existe.avi")).Getitem(1).SubMenu.Getitem(0);
            // The click runs on a thread of its own because the message box blocks until it is
            // closed.
            Thread click = new Thread(() => item.Owner.ExecuteMenuItem(item));
            click.Start();
            Form box = null;
            // Polls every 50 ms for up to 200 tries, about 10 seconds, and takes the first open
            // form as the box.
            for (int i = 0; i < 200 && box == null; i++) {
                Thread.Sleep(50);
                box = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
            Assert.NotNull(box);
            // Mono's message box keeps its text in this field of its own.
            object text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Close must run on the box's own thread, hence Invoke; the field was read just
            // before, while the box was still open.
            box.Invoke((Action)box.Close);
            // Closing the box lets ExecuteMenuItem return, so the click thread should end within
            // 10 seconds.
            Assert.True(click.Join(10000));
            Assert.Equal("Informação", box.Text);
            Assert.Equal("Este arquivo está sendo usado por outro programa ou o download ainda não terminou!", text);
        }
    }
}

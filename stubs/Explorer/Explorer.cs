// Stand-in for Windows Explorer and for regasm /codebase, as a console program. It registers an
// assembly's COM classes as regasm does, and builds, prints and clicks the context menu that the
// registered handlers give for the selected files, through the host calls of stubs/EZShellExtensions.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using LogicNP.EZShellExtensions;
using Microsoft.Win32;

namespace Explorer {
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length == 2 && (args[0] == "register" || args[0] == "unregister")) {
                Register(Assembly.LoadFrom(args[1]), args[0] == "register");
            } else if (args.Length >= 2 && args[0] == "menu") {
                ShellMenu menu = BuildMenu(args.Skip(1).Select(Path.GetFullPath).ToArray());
                if (menu.ItemCount == 0) {
                    Console.WriteLine("The menu is empty.");
                }
                Print(menu, "");
            } else if (args.Length >= 3 && args[0] == "click") {
                ShellMenuItem item = Find(BuildMenu(args.Skip(2).Select(Path.GetFullPath).ToArray()), args[1]);
                if (item == null) {
                    Console.Error.WriteLine("The menu has no item with the verb " + args[1] + ".");
                    return 1;
                }
                item.Owner.ExecuteMenuItem(item);
            } else {
                Console.Error.WriteLine("usage: Explorer.exe register ASSEMBLY | unregister ASSEMBLY | menu FILE... | click VERB FILE...");
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// regasm /codebase's part: for each public class marked ComVisible(true), writes or removes
        /// HKEY_CLASSES_ROOT\CLSID\{GUID}\InprocServer32 and calls the class's own register function.
        /// </summary>
        private static void Register(Assembly assembly, bool register) {
            foreach (Type type in assembly.GetExportedTypes()) {
                ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute));
                if (!type.IsClass || visible == null || !visible.Value) {
                    continue;
                }
                string clsid = @"CLSID\" + type.GUID.ToString("B").ToUpperInvariant();
                if (register) {
                    // Unlike regasm /codebase, which also writes the default value naming
                    // mscoree.dll together with ThreadingModel, Assembly and RuntimeVersion, this
                    // stub writes only Class and CodeBase, the two values that Load reads back.
                    using (RegistryKey server = Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32")) {
                        server.SetValue("Class", type.FullName);
                        server.SetValue("CodeBase", assembly.CodeBase);
                    }
                } else {
                    Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                }
                Type function = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) {
                    if (method.IsDefined(function, false)) {
                        method.Invoke(null, new object[] { type });
                    }
                }
            }
        }

        /// <summary>
        /// A right-click: each handler registered for all files and for the first file's extension gets
        /// the selection and, when it accepts it, fills the one menu.
        /// </summary>
        private static ShellMenu BuildMenu(string[] files) {
            // Unlike Explorer, whose context menu also holds its own entries such as Open and
            // Properties, this stub starts from an empty menu, so it shows only the items that
            // registered handlers add.
            ShellMenu menu = new ShellMenu();
            foreach (string target in new[] { "*", Path.GetExtension(files[0]) }.Where(t => t != "")) {
                using (RegistryKey handlers = Registry.ClassesRoot.OpenSubKey(target + @"\shellex\ContextMenuHandlers")) {
                    foreach (string name in handlers == null ? new string[0] : handlers.GetSubKeyNames()) {
                        ContextMenuExtension extension = Load((string)handlers.OpenSubKey(name).GetValue(""));
                        if (extension.Initialize(files)) {
                            extension.GetMenuItems(menu);
                        }
                    }
                }
            }
            return menu;
        }

        private static ContextMenuExtension Load(string guid) {
            using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + guid + @"\InprocServer32")) {
                Assembly assembly = Assembly.LoadFrom(new Uri((string)server.GetValue("CodeBase")).LocalPath);
                return (ContextMenuExtension)Activator.CreateInstance(assembly.GetType((string)server.GetValue("Class"), true));
            }
        }

        private static void Print(ShellMenu menu, string indent) {
            for (int i = 0; i < menu.ItemCount; i++) {
                ShellMenuItem item = menu.Getitem(i);
                Console.WriteLine(indent + (item.Separator ? "----------" : (item.Bitmap != null ? "[icon] " : "") + item.Caption + "  (" + item.Verb + ")"));
                if (item.HasSubMenu) {
                    Print(item.SubMenu, indent + "    ");
                }
            }
        }

        private static ShellMenuItem Find(ShellMenu menu, string verb) {
            for (int i = 0; i < menu.ItemCount; i++) {
                ShellMenuItem item = menu.Getitem(i);
                ShellMenuItem found = item.Verb == verb ? item : item.HasSubMenu ? Find(item.SubMenu, verb) : null;
                if (found != null) {
                    return found;
                }
            }
            return null;
        }
    }
}

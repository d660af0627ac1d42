// Stand-in for the shell-extension library LogicNP.EZShellExtensions, which no registry serves: a
// small working replacement with only the members that src/Legendas230.cs uses, written from those
// calls, plus the three calls by which a host (the shell, or stubs/Explorer) drives an extension.
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Win32;

namespace LogicNP.EZShellExtensions {
    /// <summary>
    /// Names a file extension ("*" for all files) for which the class is registered as a handler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TargetExtensionAttribute : Attribute {
        public TargetExtensionAttribute(string extension, bool flag) {
            Extension = extension;
        }

        public string Extension { get; private set; }
    }

    public class ShellMenuItem {
        private ShellMenu subMenu;

        internal ShellMenuItem(ContextMenuExtension owner, string caption, string verb) {
            Owner = owner;
            Caption = caption;
            Verb = verb;
        }

        /// <summary>The extension that added this item, and so runs it when it is clicked.</summary>
        public ContextMenuExtension Owner { get; private set; }
        public string Caption { get; set; }
        public string Verb { get; set; }
        public bool Separator { get; set; }
        public bool HasSubMenu { get; set; }
        public Bitmap Bitmap { get; private set; }

        public ShellMenu SubMenu {
            get { return subMenu ?? (subMenu = new ShellMenu { Owner = Owner }); }
        }

        /// <summary>Keeps a copy, since the caller may dispose the bitmap that it passes.</summary>
        public void SetBitmap(Bitmap bitmap) {
            Bitmap = new Bitmap(bitmap);
        }
    }

    public class ShellMenu {
        private readonly List<ShellMenuItem> items = new List<ShellMenuItem>();

        /// <summary>The extension that is filling this menu; the host sets it.</summary>
        internal ContextMenuExtension Owner;

        public int ItemCount {
            get { return items.Count; }
        }

        public ShellMenuItem Getitem(int index) {
            return items[index];
        }

        public void RemoveItem(int index) {
            items.RemoveAt(index);
        }

        public ShellMenuItem AddItem(string caption) {
            return AddItem(caption, null, null);
        }

        public ShellMenuItem AddItem(string caption, string verb, string helpText) {
            ShellMenuItem item = new ShellMenuItem(Owner, caption, verb);
            items.Add(item);
            return item;
        }
    }

    public class GetMenuitemsEventArgs : EventArgs {
        public ShellMenu Menu { get; internal set; }
    }

    public class ExecuteItemEventArgs : EventArgs {
        public ShellMenuItem MenuItem { get; internal set; }
    }

    public abstract class ContextMenuExtension {
        /// <summary>The selected files, as the host hands them over.</summary>
        public string[] TargetFiles { get; private set; }

        protected abstract bool OnInitialize();

        protected abstract void OnGetMenuItems(GetMenuitemsEventArgs e);

        protected abstract bool OnExecuteMenuItem(ExecuteItemEventArgs e);

        /// <summary>Host call: hands over the selection; false means the extension offers no menu.</summary>
        public bool Initialize(string[] files) {
            TargetFiles = files;
            return OnInitialize();
        }

        /// <summary>Host call: the extension adds its items to the menu.</summary>
        public void GetMenuItems(ShellMenu menu) {
            menu.Owner = this;
            OnGetMenuItems(new GetMenuitemsEventArgs { Menu = menu });
        }

        /// <summary>Host call: runs one of the items that this extension added.</summary>
        public bool ExecuteMenuItem(ShellMenuItem item) {
            return OnExecuteMenuItem(new ExecuteItemEventArgs { MenuItem = item });
        }

        /// <summary>
        /// Records the class as a context-menu handler under each of its target extensions:
        /// HKEY_CLASSES_ROOT\EXTENSION\shellex\ContextMenuHandlers\CLASS, holding the class's GUID.
        /// </summary>
        public static void RegisterExtension(Type type) {
            foreach (TargetExtensionAttribute target in type.GetCustomAttributes(typeof(TargetExtensionAttribute), false)) {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(HandlerKey(target, type))) {
                    key.SetValue("", type.GUID.ToString("B").ToUpperInvariant());
                }
            }
        }

        public static void UnRegisterExtension(Type type) {
            foreach (TargetExtensionAttribute target in type.GetCustomAttributes(typeof(TargetExtensionAttribute), false)) {
                Registry.ClassesRoot.DeleteSubKeyTree(HandlerKey(target, type), false);
            }
        }

        private static string HandlerKey(TargetExtensionAttribute target, Type type) {
            return target.Extension + @"\shellex\ContextMenuHandlers\" + type.FullName;
        }
    }
}

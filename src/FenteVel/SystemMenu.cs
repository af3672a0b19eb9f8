using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenteVel
{
    /// <summary>
    /// Adds items to a form's system menu. A chosen item arrives at the application as
    /// WM_SYSCOMMAND with the item's id as wParam.
    /// </summary>
    public class SystemMenu
    {
        private IntPtr menuHandle;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, ItemFlags uFlags, int uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool ModifyMenu(IntPtr hMenu, int uPosition, ItemFlags uFlags, int uIDNewItem, string lpNewItem);

        private SystemMenu(IntPtr menuHandle)
        {
            this.menuHandle = menuHandle;
        }

        /// <summary>
        /// Returns null when the form has no system menu.
        /// </summary>
        public static SystemMenu FromForm(Form form)
        {
            IntPtr handle = GetSystemMenu(form.Handle, false);
            return handle == IntPtr.Zero ? null : new SystemMenu(handle);
        }

        public bool AppendSeparator()
        {
            return AppendMenu(this.menuHandle, ItemFlags.mfSeparator, 0, null);
        }

        public bool AppendMenu(int id, string text)
        {
            return AppendMenu(this.menuHandle, ItemFlags.mfString, id, text);
        }

        public bool ModifyMenu(int id, string text, bool isChecked)
        {
            ItemFlags flags = ItemFlags.mfByCommand | ItemFlags.mfString | (isChecked ? ItemFlags.mfChecked : ItemFlags.mfUnchecked);
            return ModifyMenu(this.menuHandle, id, flags, id, text);
        }
    }
}

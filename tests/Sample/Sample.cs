/*
 * A COM-visible class with a fixed GUID whose registration hooks add, and then remove, a .sample
 * key under HKEY_CLASSES_ROOT that names the class.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Sample
{
    [ComVisible(true)]
    [Guid("6D1C5F3A-2B7E-4C11-9A40-5E0F3B2D8C71")]
    public class Handler
    {
        [ComRegisterFunction]
        public static void Register(Type type)
        {
            Registry.ClassesRoot.CreateSubKey(".sample").SetValue("", type.FullName);
        }

        [ComUnregisterFunction]
        public static void Unregister(Type type)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(".sample", false);
        }
    }
}

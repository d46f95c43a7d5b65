// Stand-in for the .NET Framework's RegistrationServices, compiled in only when not building on Windows
// (Mono throws NotImplementedException): writes and deletes an assembly's COM keys through Microsoft.Win32.Registry.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Reg
{
    class RegistrationServices
    {
        /// <summary>
        /// A null assembly is not checked in this stub and ends in a NullReferenceException,
        /// whereas the .NET Framework's RegisterAssembly throws ArgumentNullException.
        /// </summary>
        public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            var types = ComTypes(assembly);
            foreach (Type type in types)
            {
                var clsid = Clsid(type);
                var progId = Marshal.GenerateProgIdForType(type);
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid))
                {
                    key.SetValue("", type.FullName);
                    // Only these values are written; the .NET Framework class also creates a
                    // subkey named for the assembly version under InprocServer32.
                    using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                    {
                        server.SetValue("", "mscoree.dll");
                        server.SetValue("ThreadingModel", "Both");
                        server.SetValue("Class", type.FullName);
                        server.SetValue("Assembly", assembly.FullName);
                        server.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                        if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0) server.SetValue("CodeBase", assembly.CodeBase);
                    }
                    key.CreateSubKey("ProgId").SetValue("", progId);
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId))
                {
                    key.SetValue("", type.FullName);
                    key.CreateSubKey("CLSID").SetValue("", clsid);
                }
                Call(type, typeof(ComRegisterFunctionAttribute));
            }
            return types.Count > 0;
        }

        public bool UnregisterAssembly(Assembly assembly)
        {
            var types = ComTypes(assembly);
            foreach (Type type in types)
            {
                Call(type, typeof(ComUnregisterFunctionAttribute));
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + Clsid(type), false);
                Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(type), false);
            }
            return types.Count > 0;
        }

        // Exported, concrete classes with a public parameterless constructor, visible to COM by their own [ComVisible], else the assembly's.
        static List<Type> ComTypes(Assembly assembly)
        {
            var types = new List<Type>();
            foreach (Type type in assembly.GetExportedTypes())
            {
                var visible = (ComVisibleAttribute)(Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false) ?? Attribute.GetCustomAttribute(assembly, typeof(ComVisibleAttribute)));
                if (type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null && (visible == null || visible.Value)) types.Add(type);
            }
            return types;
        }

        static string Clsid(Type type)
        {
            return "{" + type.GUID.ToString().ToUpper() + "}";
        }

        static void Call(Type type, Type attribute)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsDefined(attribute, false)) method.Invoke(null, new object[] { type });
            }
        }
    }
}

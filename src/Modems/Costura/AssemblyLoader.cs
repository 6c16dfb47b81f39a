/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in the
 * executing assembly. Attach runs as a module initializer and hooks ResolveAssembly to the current
 * domain's AssemblyResolve event. ResolveAssembly first returns an already loaded assembly with
 * the same lowercase simple name. Otherwise it reads the resource named "costura." plus that name
 * plus ".dll", and loads it together with the matching ".pdb" resource when one exists.
 */
namespace Costura
{
    using System;
    using System.IO;
    using System.Reflection;

    internal static class AssemblyLoader
    {
        public static Assembly ReadExistingAssembly(string name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.FullName.ToLowerInvariant();
                var commaIndex = assemblyName.IndexOf(',');

                if (commaIndex > 1)
                    assemblyName = assemblyName.Substring(0, commaIndex);

                if (assemblyName == name)
                    return assembly;
            }

            return null;
        }

        private static Stream GetAssemblyStream(Assembly thisAssembly, string fullName)
        {
            var resourceName = fullName + ".dll";

            return thisAssembly.GetManifestResourceStream(resourceName);
        }

        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Stream GetDebugStream(Assembly thisAssembly, string fullName)
        {
            var resourceName = fullName + ".pdb";

            return thisAssembly.GetManifestResourceStream(resourceName);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var assemblyName = new AssemblyName(e.Name).Name.ToLowerInvariant();

            // Handing back the loaded assembly keeps a second copy with the same name from being
            // loaded from the resources.
            var existingAssembly = ReadExistingAssembly(assemblyName);

            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var fullname = "costura." + assemblyName;

            var thisAssembly = Assembly.GetExecutingAssembly();

            byte[] assemblyData;

            using (var assemblyStream = GetAssemblyStream(thisAssembly, fullname))
            {
                // Returning null tells the runtime that this handler cannot supply the assembly.
                if (assemblyStream == null)
                    return null;

                assemblyData = AssemblyLoader.ReadStream(assemblyStream);
            }
            
            using (var pdbStream = GetDebugStream(thisAssembly, fullname))
            {
                if (pdbStream != null)
                {
                    var pdbData = ReadStream(pdbStream);

                    return Assembly.Load(assemblyData, pdbData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += AssemblyLoader.ResolveAssembly;
        }
    }
}

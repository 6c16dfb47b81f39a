/*
 * Resolves assemblies the runtime cannot find: it first reuses any loaded assembly whose simple
 * name matches, and otherwise loads the bytes from a manifest resource of the executing assembly.
 * Attach runs as a module initializer and subscribes ResolveAssembly to AppDomain.AssemblyResolve,
 * so the handler is in place before other code in the module runs. ResolveAssembly lowercases the
 * requested simple name, builds the resource name from it, and loads a matching .pdb resource with
 * the assembly when one exists.
 */
using System;
using System.IO;
using System.Reflection;
namespace Costura
{
    static class AssemblyLoader
    {
        public static Assembly ReadExistingAssembly(string name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var fullName = assembly.FullName.ToLowerInvariant();
                var index = fullName.IndexOf(',');
                if (index > 1)
                {
                    fullName = fullName.Substring(0, index);
                }
                if (fullName == name)
                {
                    return assembly;
                }
            }
            return null;
        }

        static Stream GetAssemblyStream(Assembly containingAssembly, string name)
        {
            var resName = name + ".dll";
            return containingAssembly.GetManifestResourceStream(resName);
        }

        static byte[] ReadStream(Stream thisStream)
        {
            var result = new byte[thisStream.Length];
            thisStream.Read(result, 0, result.Length);
            return result;
        }

        static Stream GetDebugStream(Assembly containingAssembly, string name)
        {
            var resName = name + ".pdb";
            return containingAssembly.GetManifestResourceStream(resName);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {

            var assemblyName = new AssemblyName(e.Name);

            var name = assemblyName.Name.ToLowerInvariant();
            // Returning an already-loaded assembly avoids loading a second copy of the same
            // assembly from the embedded bytes.
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            // A request for Foo looks for the resource costura.foo.dll, and for costura.foo.pdb as
            // its symbols.
            var resourceName = "costura." + name;

            var thisAssembly = Assembly.GetExecutingAssembly();
            byte[] assemblyData;
            using (var stream = GetAssemblyStream(thisAssembly, resourceName))
            {
                if (stream == null)
                {
                    // A null return tells the runtime this handler could not resolve the name.
                    return null;
                }

                assemblyData = ReadStream(stream);
            }
            // If there is a PDB, also load that.
            using (var pdb = GetDebugStream(thisAssembly, resourceName))
            {
                if (pdb != null)
                {
                    var symbols = ReadStream(pdb);
                    return Assembly.Load(assemblyData, symbols);
                }
            }
            return Assembly.Load(assemblyData);
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += (s, args) => ResolveAssembly(s, args);
        }
    }
}

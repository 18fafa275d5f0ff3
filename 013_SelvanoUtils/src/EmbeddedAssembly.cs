/*
 * Loads three dependency assemblies from resources embedded in this library instead of from disk.
 * InitializeEmbeddedAssemblies hooks the AppDomain's AssemblyResolve event, which the runtime
 * raises only after normal probing fails. The handler matches the requested name by substring and
 * passes the matching resource name to Load. Load reads the whole resource into memory and loads
 * it from the bytes. The hook must be installed before any code that needs those assemblies is
 * run.
 */
namespace Selvano.Utils
{
    using System;
    using System.IO;
    using System.Reflection;

    public static class EmbeddedAssembly
    {
        public static void InitializeEmbeddedAssemblies()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                                                       {
                                                           // Only this match is case-sensitive; the other two
                                                           // lowercase the name first.
                                                           if (args.Name.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains("log4net"))
                                                           {
                                                               return Load("Selvano.Utils.log4net.dll", null);
                                                           }
                                                           if (args.Name.ToLower().Contains("lazycache"))
                                                           {
                                                               return Load("Selvano.Utils.LazyCache.dll", null);
                                                           }
                                                           if (args.Name.ToLower().Contains("antlr4.runtime"))
                                                           {
                                                               return Load("Selvano.Utils.Antlr4.Runtime.dll", null);
                                                           }

                                                           // Returning null lets resolution fail as it would
                                                           // without the handler.
                                                           return null;
                                                       };
        }

        public static Assembly Load(string embeddedResource, Assembly assembly = null)
        {
            // With no assembly given, the resource is looked up in the assembly that contains this
            // method, and an unknown resource name throws.
            using (Stream stream = (assembly ?? Assembly.GetExecutingAssembly()).GetManifestResourceStream(embeddedResource))
            {
                if (stream == null)
                {
                    throw new Exception(embeddedResource + " is not found in Embedded Resources.");
                }

                byte[] assemblyData = new byte[(int)stream.Length];
                stream.Read(assemblyData, 0, (int)stream.Length);
                return Assembly.Load(assemblyData);
            }
        }
    }
}

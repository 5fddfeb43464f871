/*
 * Loads four helper assemblies from the folder named by the probing element of the application's
 * configuration file, then answers later assembly resolution requests from that cache. Load sets
 * the current directory to the executable's folder, loads each file with Assembly.LoadFrom and
 * keys it by its short name. Only after all four have loaded does it register the AssemblyResolve
 * handler.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SelvoNia.CCUx
{
    static class PSDRAssemblyLoader
    {
        internal static void Load()
        {
            try
            {
                List<string> psdrFiles = new List<string>();
                psdrFiles.Add("Logging.dll");
                psdrFiles.Add("Newtonsoft.Json.dll");
                psdrFiles.Add("PrintScanDoctor.dll");
                psdrFiles.Add("RpcClient.dll");

                IDictionary<string, Assembly> psdrAssemblies = new Dictionary<string, Assembly>();

                // LoadFrom resolves relative paths against the current directory, so a relative or
                // empty probing path is taken relative to the executable's folder.
                Directory.SetCurrentDirectory(Assembly.GetExecutingAssembly().Location.Substring(0, Assembly.GetExecutingAssembly().Location.LastIndexOf("\\")));
                string psdrAssembliesFolder = GetPSDRAssembliesPath();
                foreach (string file in psdrFiles)
                {
                    var psdrAssemblyfile = Path.Combine(psdrAssembliesFolder, file);
                    var psdrAssembly = Assembly.LoadFrom(psdrAssemblyfile);
                    // The short name is the text before the first comma of FullName, the same form
                    // AssemblyName.Name gives in the handler below.
                    var shortAssemblyName = psdrAssembly.FullName.Substring(0, psdrAssembly.FullName.IndexOf(","));
                    if (psdrAssemblies != null && !psdrAssemblies.ContainsKey(shortAssemblyName))
                    {
                        psdrAssemblies.Add(shortAssemblyName, psdrAssembly);
                    }
                }

                // We are now ready to cache the assembly dictionary and resolve event handler.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, resolveEventArgs) =>
                {
                    // A name not in the cache returns null, so this handler leaves that request
                    // unresolved.
                    var name = new AssemblyName(resolveEventArgs.Name);
                    psdrAssemblies.TryGetValue(name.Name, out var assemblyToReturn);
                    return assemblyToReturn;
                };
            }
            catch (Exception e)
            {
                // If any of the four files fails to load, the handler is never registered, so none
                // of them is served through it.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in PSDRAssemblyLoader.Load(): " + e.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Returns the first attribute of the first probing element with one trailing backslash, so
        /// "lib" and "lib\" both become "lib\". It returns an empty string when there is no config
        /// file or no probing element. Only assemblyBinding and probing use the namespace; runtime
        /// has none.
        /// </summary>
        private static string GetPSDRAssembliesPath()
        {
            string assemblyFolder = string.Empty;
            try
            {
                string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
                {
                    var xdoc = System.Xml.Linq.XElement.Load(configFile);
                    if(xdoc != null)
                    {
                        System.Xml.Linq.XNamespace ns = "urn:schemas-microsoft-com:asm.v1";
                        var probing = from data in xdoc.Descendants("runtime").Descendants(ns + "assemblyBinding").Descendants(ns + "probing") select data;

                        if (probing != null && probing.Count() > 0)
                        {
                            // The ?. guards only a missing element; a probing element without
                            // attributes throws, and the catch leaves the empty string.
                            assemblyFolder = probing.FirstOrDefault()?.FirstAttribute.Value;
                            assemblyFolder = assemblyFolder.TrimEnd('\\') + "\\";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetPSDRAssembliesPath(): " + e.Message, DebugLog.IndentType.None);
                }
            }
            return assemblyFolder;
        }
    }
}

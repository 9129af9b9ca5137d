/*
 * Finds the install folder of a given Essential Studio version in the registry and registers its
 * framework-specific Assemblies subfolder under the .NET AssemblyFoldersEx key. Main stores its
 * two arguments in static fields, GetRegistryKeyValue fills es_location from them, and only then
 * does LoadRegistryKey write the entry, since it reads es_location and es_version. When the
 * framework is "3.5" or "2.0", the entry for the other of the two is then deleted. A write failure
 * sets the process exit code to 1, which Main uses to choose its closing message.
 */
using System;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Syncfusion.Install.Utils
{
    class Program
    {
        /// <summary>
        /// Stays empty until GetRegistryKeyValue fills it; LoadRegistryKey treats empty as no
        /// install found.
        /// </summary>
        static String es_location = "";
        /// <summary>
        /// The trailing backslash lets Main append the version directly to form the full subkey
        /// path.
        /// </summary>
        static String es_regkey = "Software\\syncfusion\\Essential Suite\\InstalledVersions\\";
        static String netAssembliesFoldersEx = "SOFTWARE\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx";
        /// <summary>
        /// The Wow6432Node view, tried only when the native path cannot be opened.
        /// </summary>
        static String net64AssembliesFoldersEx = "SOFTWARE\\Wow6432Node\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx";
        static String es_version = "";
        static String frameWork = "3.5";

        static void Main(string[] args)
        {
            // Exactly two arguments are required; anything else prints usage and exits without
            // touching the registry.
            if (args.GetLength(0) != 2)
            {
                Console.WriteLine("Usage: TargetRegistryUpdater.exe ${essential studio version} ${target framework version}.");
                Console.WriteLine("Press any key to exit...");
                Console.ReadLine();
                return;
            }
            Console.WriteLine("Updating Registry for Essential Studio installation.");

            es_version = args[0];
            frameWork = args[1];
            String regkey = es_regkey + es_version;

            Console.WriteLine("Tracing Studio installation...");

            if (regkey != null)
            {
                es_location = GetRegistryKeyValue(regkey);
            }

            LoadRegistryKey(frameWork);

            // The exit code is still 0 when the install path was simply not found, so the success
            // message prints in that case too.
            Console.WriteLine(Environment.ExitCode == 0 ? "Configuration complete. Press any key to exit..." : "Press any key to exit...");
            Console.ReadLine();
        }
        /// <summary>
        /// Writes the subkey "Syncfusion Essential Studio &lt;framework&gt;" with the default value
        /// &lt;es_location&gt;\Assemblies\&lt;framework&gt;; for example, location C:\ES and
        /// framework 3.5 give C:\ES\Assemblies\3.5.
        /// </summary>
        public static void LoadRegistryKey(string framework)
        {

            RegistryKey net_key = Registry.LocalMachine.OpenSubKey(netAssembliesFoldersEx, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            if (net_key == null)
            {
                net_key = Registry.LocalMachine.OpenSubKey(net64AssembliesFoldersEx, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl); 
            }
            try
            {
                if (net_key != null)
                {

                    // When no install was found, nothing is written or deleted.
                    if (es_location == "")
                    {
                        Console.WriteLine("Registry key for Essential Studio {0} not found.", es_version);
                        return;
                    }

                    RegistryKey root_key = net_key;
                    // CreateSubKey opens the subkey if it exists, so rerunning overwrites the same
                    // entry.
                    net_key = root_key.CreateSubKey("Syncfusion Essential Studio " + framework);
                    root_key.Close();

                    // The unnamed default value holds the folder path.
                    net_key.SetValue("", es_location + "\\Assemblies\\" + framework, RegistryValueKind.String);
                    // net_key is reused below for the reopened parent key, so the finally block
                    // closes whichever key it last holds.
                    net_key.Close();

                    /* Bug 871144 - Remove assemblies folder entry in registry when required installing.*/
                    if (framework == "3.5")
                    {
                        net_key = Registry.LocalMachine.OpenSubKey(netAssembliesFoldersEx, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                        if (net_key == null)
                        {
                            net_key = Registry.LocalMachine.OpenSubKey(net64AssembliesFoldersEx, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl); 
                        }
                        if (net_key != null)
                        {
                            // Passing false means a missing 2.0 entry is not an error; framework
                            // values other than 3.5 and 2.0 delete nothing.
                            net_key.DeleteSubKeyTree("Syncfusion Essential Studio 2.0", false);
                        }
                    }

                    else if (framework == "2.0")
                    {
                        net_key = Registry.LocalMachine.OpenSubKey(netAssembliesFoldersEx, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                        if (net_key == null)
                        {
                            net_key = Registry.LocalMachine.OpenSubKey(net64AssembliesFoldersEx, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl); 
                        }
                        if (net_key != null)
                        {
                            net_key.DeleteSubKeyTree("Syncfusion Essential Studio 3.5", false);
                        }
                    }
                }
                else
                {
                    // Without an AssemblyFoldersEx key in either view, the method returns quietly
                    // and the exit code stays 0.
                    return;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("Registry update failed: {0}", ex.Message);
                // Main then prints only the exit prompt, without the completion message.
                Environment.ExitCode = 1;
            }
            finally
            {
                if (net_key != null)
                {
                    net_key.Close();
                }
            }
        }

        /// <summary>
        /// Returns the default value of the version's install key, trying HKLM and then HKCU, or ""
        /// when neither key or the value exists.
        /// </summary>
        public static string GetRegistryKeyValue(string reg_key)
        {
            RegistryKey distro_root_key = Registry.LocalMachine.OpenSubKey(reg_key, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            if (distro_root_key == null)
            {
                // Rebuilds the same path from es_regkey and es_version rather than from reg_key.
                distro_root_key = Registry.CurrentUser.OpenSubKey(es_regkey +es_version, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            }

            if (distro_root_key != null)
            {
                Object val = distro_root_key.GetValue("");
                distro_root_key.Close();
                if (val != null)
                {
                    return val.ToString();
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
    }
}

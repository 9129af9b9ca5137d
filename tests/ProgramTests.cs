/*
 * Tests a console program that registers an install folder under the .NET 2.0 AssemblyFoldersEx
 * registry key. Each test loads the program's assembly, invokes its entry point by reflection with
 * console output captured, and checks the default values of the subkeys it leaves. Make builds the
 * registry keys a test needs and records the shallowest key it created. Dispose then deletes those
 * trees after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class ProgramTests : IDisposable
{
    const string Afe = "SOFTWARE\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx";
    const string Afe64 = "SOFTWARE\\Wow6432Node\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx";
    static readonly MethodInfo Main = Assembly.Load("TargetRegistryUpdater").EntryPoint;
    /// <summary>
    /// Read from the program's private static field. Tests append a version such as "13.1" to it
    /// with no separator.
    /// </summary>
    static readonly string VersionKey = (string)Main.DeclaringType
        .GetField("es_regkey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    readonly List<KeyValuePair<RegistryKey, string>> made = new List<KeyValuePair<RegistryKey, string>>();

    // Creates the key, and remembers its first missing ancestor so that Dispose removes what was made.
    void Make(RegistryKey hive, string path, string value = null)
    {
        string[] parts = path.Split('\\');
        // Walks the prefixes from shortest to longest and records only the first missing one,
        // because deleting that tree also removes every deeper key created below it. If the whole
        // path already exists, nothing is recorded and Dispose leaves it in place.
        for (int i = 1; i <= parts.Length; i++)
        {
            string prefix = string.Join("\\", parts, 0, i);
            using (RegistryKey existing = hive.OpenSubKey(prefix))
                if (existing == null) { made.Add(new KeyValuePair<RegistryKey, string>(hive, prefix)); break; }
        }
        using (RegistryKey key = hive.CreateSubKey(path))
            if (value != null) key.SetValue("", value);
    }

    public void Dispose()
    {
        // The false argument keeps a tree that is already gone from throwing.
        foreach (var key in Enumerable.Reverse(made)) key.Key.DeleteSubKeyTree(key.Value, false);
    }

    static string Run(params string[] args)
    {
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        // An empty reader makes any console read hit end of input rather than wait.
        Console.SetIn(new StringReader(""));
        Console.SetOut(output);
        try { Main.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(stdout); }
        return output.ToString();
    }

    // The default values of the entries under the key, or null when the key does not exist.
    static string[] Entries(string path)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            return key?.GetSubKeyNames().Select(name => { using (RegistryKey sub = key.OpenSubKey(name)) return (string)sub.GetValue(""); })
                .OrderBy(value => value).ToArray();
    }

    [Fact]
    public void UsageWithoutTwoArgumentsWritesNothing()
    {
        Make(Registry.LocalMachine, Afe);
        Assert.Contains("Usage: TargetRegistryUpdater.exe", Run("13.1"));
        Assert.Empty(Entries(Afe));
    }

    [Fact]
    public void RegistersInstalledFolderAndOverwritesOnRerun()
    {
        Make(Registry.LocalMachine, Afe);
        Make(Registry.LocalMachine, VersionKey + "13.1", "/opt/suite/13.1");
        Make(Registry.LocalMachine, VersionKey + "13.2", "/opt/suite/13.2");
        Run("13.1", "3.5");
        // Each value is the install folder plus "\\Assemblies\\" plus the framework argument. A
        // rerun with another version replaces the entry instead of adding one.
        Assert.Equal(new[] { "/opt/suite/13.1\\Assemblies\\3.5" }, Entries(Afe));
        Run("13.2", "3.5");
        Assert.Equal(new[] { "/opt/suite/13.2\\Assemblies\\3.5" }, Entries(Afe));
    }

    [Fact]
    public void PerUserInstallIsUsed()
    {
        Make(Registry.LocalMachine, Afe);
        Make(Registry.CurrentUser, VersionKey + "13.1", "/home/user/suite");
        Run("13.1", "3.5");
        Assert.Equal(new[] { "/home/user/suite\\Assemblies\\3.5" }, Entries(Afe));
    }

    [Fact]
    public void MissingInstallRegistersNothing()
    {
        Make(Registry.LocalMachine, Afe);
        Assert.Contains("13.1 not found.", Run("13.1", "2.0"));
        Assert.Empty(Entries(Afe));
    }

    [Fact]
    public void KeepsOneFrameworkEntry()
    {
        Make(Registry.LocalMachine, Afe);
        Make(Registry.LocalMachine, VersionKey + "13.1", "C:");
        Run("13.1", "2.0");
        Run("13.1", "3.5");
        // Running 2.0 and then 3.5 leaves one entry. 2.0 then replaces 3.5, while 4.0 is added
        // alongside 2.0.
        Assert.Equal(new[] { "C:\\Assemblies\\3.5" }, Entries(Afe));
        Run("13.1", "2.0");
        Assert.Equal(new[] { "C:\\Assemblies\\2.0" }, Entries(Afe));
        Run("13.1", "4.0");
        Assert.Equal(new[] { "C:\\Assemblies\\2.0", "C:\\Assemblies\\4.0" }, Entries(Afe));
    }

    [Fact]
    public void FallsBackToWow6432Node()
    {
        Make(Registry.LocalMachine, Afe64);
        Make(Registry.LocalMachine, VersionKey + "13.1", "C:");
        Run("13.1", "3.5");
        Assert.Equal(new[] { "C:\\Assemblies\\3.5" }, Entries(Afe64));
        // Only the Wow6432Node key exists, so the entry goes there and the plain key is not
        // created.
        Assert.Null(Entries(Afe));
    }

    [Fact]
    public void WithoutNet20NothingIsCreated()
    {
        Make(Registry.LocalMachine, VersionKey + "13.1", "C:");
        Run("13.1", "3.5");
        Assert.Null(Entries(Afe));
        Assert.Null(Entries(Afe64));
    }
}

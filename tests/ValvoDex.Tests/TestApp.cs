using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ValvoDex.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoDex.Tests;

/// <summary>
/// The program's container as App builds it, with LocalAppData in a temporary folder and the adb
/// stand-in of stubs/adb first on PATH. Tests run one at a time: they share both, and port 7790.
/// </summary>
public static class TestApp
{
    public static readonly string Root = FindRoot();
    public static readonly string SamplePhone = Path.Combine(Root, "stubs", "adb", "phone");
    public static IServiceProvider Services { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        var data = Directory.CreateTempSubdirectory("valvodex-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", data);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "adb") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        UsePhone(SamplePhone);
        Services = AppServices.Build();
        AppServices.Start(Services);
    }

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Points the stand-in at a phone folder; "" means no phone attached.</summary>
    public static void UsePhone(string folder) => Environment.SetEnvironmentVariable("ADB_STUB_PHONE", folder);

    /// <summary>A copy of the sample phone with phone.json edited.</summary>
    public static string PhoneWith(Action<JsonObject> edit)
    {
        var dir = Directory.CreateTempSubdirectory("phone-").FullName;
        foreach (var f in Directory.EnumerateFiles(SamplePhone, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(dir, Path.GetRelativePath(SamplePhone, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest);
        }
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "phone.json")))!.AsObject();
        edit(json);
        File.WriteAllText(Path.Combine(dir, "phone.json"), json.ToJsonString());
        return dir;
    }

    private static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs", "adb"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("stubs/adb not found above the test folder.");
    }
}

/*
 * Runs the private static methods of the ClashVergeOneClick type through reflection. Each test
 * points the XDG config and data folders at a fresh temporary directory, so installs and profile
 * imports land there and are deleted afterwards. WriteResource extracts an embedded payload, which
 * is then passed to RunInstaller or InstallProfile, and failures must surface as
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class Tests : IDisposable {
    private readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string clash;

    public Tests() {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        // InstallProfile is expected to write profiles.yaml and the profiles folder here, under
        // XDG_CONFIG_HOME.
        clash = Path.Combine(home, "config", "io.github.clash-verge-rev.clash-verge-rev");
        Directory.CreateDirectory(home);
    }

    public void Dispose() {
        Directory.Delete(home, true);
    }

    private static void Call(string method, params object[] args) {
        try {
            Type.GetType("ClashVergeOneClick, ClashVergeOneClick", true)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        } catch (TargetInvocationException ex) {
            // Unwrapping lets Assert.Throws see the method's own exception type rather than
            // TargetInvocationException.
            throw ex.InnerException;
        }
    }

    [Fact]
    public void InstallRunsTheEmbeddedSetupSilently() {
        string setup = Path.Combine(home, "setup.exe");
        Call("WriteResource", "payload.setup.exe", setup);
        Call("RunInstaller", setup, home);
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, so the setup's
        // version.txt lands under home/data.
        Assert.Equal("2.5.1\n", File.ReadAllText(Path.Combine(home, "data", "Clash Verge", "version.txt")));
    }

    [Fact]
    public void InstallFailsOnMissingResourceOrInstallerError() {
        Exception missing = Assert.Throws<InvalidOperationException>(() => Call("WriteResource", "payload.none", Path.Combine(home, "x")));
        Assert.Contains("payload.none", missing.Message);
        // /bin/false exits with 1, so the message must report exit code 1.
        Exception failed = Assert.Throws<InvalidOperationException>(() => Call("RunInstaller", "/bin/false", home));
        Assert.Contains("错误代码 1", failed.Message);
    }

    [Fact]
    public void ImportCopiesTheBundledProfileAndMakesItCurrent() {
        string profile = Path.Combine(home, "profile.yaml");
        Call("WriteResource", "payload.profile.yaml", profile);
        Call("InstallProfile", profile);
        Assert.Equal(File.ReadAllText(profile), File.ReadAllText(Path.Combine(clash, "profiles", "oneclick-profile.yaml")));
        string yaml = File.ReadAllText(Path.Combine(clash, "profiles.yaml"));
        Assert.Contains("current: oneclick-local\n", yaml);
        // The entry must match byte for byte, including the four-space indent and the quoted name.
        Assert.Contains("- uid: oneclick-local\n    type: local\n    name: \"已配置网络\"\n    file: oneclick-profile.yaml\n", yaml);
    }

    [Fact]
    public void ImportRefusesWhenProfilesYamlExists() {
        string profile = Path.Combine(home, "profile.yaml");
        File.WriteAllText(profile, "mode: rule\n");
        Directory.CreateDirectory(clash);
        File.WriteAllText(Path.Combine(clash, "profiles.yaml"), "current: mine\n");
        Assert.Throws<InvalidOperationException>(() => Call("InstallProfile", profile));
        // A refused import must leave the existing profiles.yaml unchanged and must not create a
        // profiles folder.
        Assert.Equal("current: mine\n", File.ReadAllText(Path.Combine(clash, "profiles.yaml")));
        Assert.False(Directory.Exists(Path.Combine(clash, "profiles")));
    }
}

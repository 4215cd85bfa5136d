/*
 * Asks the user for consent, then extracts an embedded setup program and profile into a fresh temp
 * folder, runs the setup silently, and registers the profile in the roaming app-data folder.
 * Control runs Main, then WriteResource twice, then RunInstaller, then InstallProfile. Any
 * exception stops the chain and shows its message in an error dialog. The profiles.yaml existence
 * check happens before extraction and again after setup, so an existing configuration is never
 * overwritten. The temp folder is removed on success and on failure, but the program schedules
 * deletion of its own executable only on success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class ClashVergeOneClick {
    /// <summary>
    /// Folder under roaming AppData that holds profiles.yaml; Main and InstallProfile both build
    /// their paths from it.
    /// </summary>
    private const string AppDataFolder = "io.github.clash-verge-rev.clash-verge-rev";
    /// <summary>
    /// Used both as the item uid and as "current", which makes the imported item the selected
    /// profile.
    /// </summary>
    private const string ProfileId = "oneclick-local";
    private const string ProfileFileName = "oneclick-profile.yaml";
    private const string ProfileName = "已配置网络";
    private const string ExistingConfigMessage = "检测到这台电脑已有 Clash Verge 配置。为避免覆盖原有设置，本安装器已停止。";

    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        DialogResult consent = MessageBox.Show(
            "此安装器将安装 Clash Verge 2.5.1，并导入随安装器附带的网络配置。\r\n\r\n请仅在电脑使用者已知情并同意的情况下继续。",
            "Clash Verge 一键安装",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information);
        if (consent != DialogResult.OK) {
            return;
        }

        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder.
        string work = Path.Combine(Path.GetTempPath(), "ClashVergeOneClick_" + Guid.NewGuid().ToString("N"));
        try {
            // Checked before anything is extracted or run, so an existing configuration ends the
            // run with no changes made.
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataFolder, "profiles.yaml"))) {
                throw new InvalidOperationException(ExistingConfigMessage);
            }
            Directory.CreateDirectory(work);
            string setup = Path.Combine(work, "Clash.Verge_2.5.1_x64-setup.exe");
            string profile = Path.Combine(work, "profile.yaml");
            WriteResource("payload.setup.exe", setup);
            WriteResource("payload.profile.yaml", profile);
            // The profile is written only after setup exits with code 0, so a failed install
            // leaves no profiles.yaml behind.
            RunInstaller(setup, work);
            InstallProfile(profile);
            MessageBox.Show(
                "Clash Verge 已安装，网络配置已导入。\r\n\r\n现在可从开始菜单或桌面打开 Clash Verge。临时安装文件会自动清理。",
                "安装完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        } catch (Exception ex) {
            // The exception message becomes the stated reason; the return skips
            // ScheduleSelfDelete, so the executable is kept.
            MessageBox.Show(
                "安装没有完成。未导入任何新配置。\r\n\r\n原因：" + ex.Message,
                "安装失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        } finally {
            // Runs on both paths, including after the return in the catch block.
            TryDeleteDirectory(work);
        }

        ScheduleSelfDelete();
    }

    private static void RunInstaller(string setupPath, string workDir) {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = setupPath;
        // "/S" is passed to the setup for silent mode; WaitForExit below has no timeout.
        psi.Arguments = "/S";
        psi.WorkingDirectory = workDir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;

        using (Process process = Process.Start(psi)) {
            if (process == null) {
                throw new InvalidOperationException(
                    "无法启动 Clash Verge 安装程序。"
                );
            }
            process.WaitForExit();
            // Any nonzero exit code is treated as failure and reaches Main's catch block.
            if (process.ExitCode != 0) {
                throw new InvalidOperationException(
                    "Clash Verge 安装程序返回了错误代码 " + process.ExitCode + "。"
                );
            }
        }
    }

    private static void InstallProfile(string bundledProfile) {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string clashDir = Path.Combine(roaming, AppDataFolder);
        string profilesPath = Path.Combine(clashDir, "profiles.yaml");

        // Repeats Main's check after setup has run.
        if (File.Exists(profilesPath)) {
            throw new InvalidOperationException(
                ExistingConfigMessage
            );
        }

        string profilesDir = Path.Combine(clashDir, "profiles");
        Directory.CreateDirectory(profilesDir);
        // Overwrite is set, so a leftover oneclick-profile.yaml in the profiles folder is
        // replaced.
        File.Copy(bundledProfile, Path.Combine(profilesDir, ProfileFileName), true);

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Only the name is quoted; the uid, file name and Unix-seconds timestamp are written as
        // plain scalars.
        string yaml =
            "# Profiles Config for Clash Verge\n" +
            "current: " + ProfileId + "\n" +
            "items:\n" +
            "  - uid: " + ProfileId + "\n" +
            "    type: local\n" +
            "    name: \"" + ProfileName + "\"\n" +
            "    file: " + ProfileFileName + "\n" +
            "    updated: " + now + "\n";
        // UTF8Encoding(false) writes no byte order mark, so the file begins directly with the
        // comment line.
        File.WriteAllText(profilesPath, yaml, new UTF8Encoding(false));
    }

    private static void WriteResource(string name, string targetPath) {
        Assembly asm = Assembly.GetExecutingAssembly();
        // The name must match the manifest resource name exactly; a null stream means it is not
        // embedded.
        using (Stream input = asm.GetManifestResourceStream(name)) {
            if (input == null) {
                throw new InvalidOperationException("安装资源缺失：" + name);
            }
            // FileMode.Create truncates an existing file at the target path.
            using (FileStream output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                input.CopyTo(output);
            }
        }
    }

    private static void TryDeleteDirectory(string path) {
        try {
            if (Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
        } catch {
            // The temporary directory may still remain safely in the user's temp area.
        }
    }

    private static void ScheduleSelfDelete() {
        string exe = Application.ExecutablePath;
        // Any double quote in the path is doubled before the path is wrapped in quotes for the cmd
        // command line.
        string quoted = exe.Replace("\"", "\"\"");
        // Three pings to localhost about a second apart delay the delete, so this process can exit
        // and release its executable first.
        string args = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + quoted + "\"";
        ProcessStartInfo psi = new ProcessStartInfo();
        // Falls back to cmd.exe when ComSpec is unset.
        psi.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
        psi.Arguments = args;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // The helper is not awaited; Main returns right after it starts.
        Process.Start(psi);
    }
}

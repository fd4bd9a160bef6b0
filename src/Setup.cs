using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// RelluDiag setup — install, uninstall and upgrade in one file.
//
//   setup.exe               GUI install: lets you choose the folder, writes registry
//                           entries, a Start Menu shortcut, the CLIP launcher (asde.vbs)
//                           and an uninstall.exe copy.
//   setup.exe /quiet        Install silently into the installed or default folder.
//   setup.exe /nodesktop    Install without a desktop shortcut.
//   setup.exe /dir=<path>   Install into <path>.
//   uninstall.exe           GUI uninstall (added to Programs and Features too).
//   uninstall.exe /quiet    Uninstall silently.
//
// Settings (relludiag.ini) are kept on uninstall on purpose.
static class Setup
{
    const string Title = "RelluDiag";
    const string ExeName = "relludiag.exe";
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RelluDiag";
    const string DefaultDir = @"C:\RelluDiag"; // NOT Program Files: the app writes next to itself
    const string IniName = "relludiag.ini";

    // files and folders that belong to the program and are removed on uninstall
    static readonly string[] OwnFiles = { "relludiag.exe", "asde.vbs", "README.txt", "setup.log" };
    static readonly string[] OwnDirs = { "ecudb", "data" };
    // catalogs of the x64 CLIP probe driver packages this app talks to
    static readonly string[] DriverCatalogs = { "clipumdf.cat", "jcae04_usbw64.cat",
                                                "clipusb64.cat", "jcae.cat", "r_usbw64.cat" };

    /// <summary>
    /// Desktop shortcut is on unless /nodesktop or the dialog turns it off.
    /// </summary>
    static bool quiet, desktop = true;
    static string targetDir;
    static readonly StringBuilder log = new StringBuilder();

    [STAThread]
    static int Main(string[] args)
    {
        bool uninstall = false;
        foreach (var raw in args)
        {
            var a = raw.Trim();
            if (a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/q", StringComparison.OrdinalIgnoreCase)) quiet = true;
            else if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
            else if (a.Equals("/nodesktop", StringComparison.OrdinalIgnoreCase)) desktop = false;
            else if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))
                targetDir = a.Substring(5).Trim('"');
        }
        Application.EnableVisualStyles();
        // Exit codes follow Windows Installer usage: 0 success, 1602 cancelled, 1603 fatal error.
        try { return uninstall ? Uninstall() : Install(); }
        catch (Exception ex)
        {
            // Logged before WriteLog so setup.log records the exception. Nothing is written when
            // targetDir does not exist yet.
            Log("ERROR: " + ex);
            WriteLog();
            Show("Setup failed:\n\n" + ex.Message, true);
            return 1603;
        }
    }

    // ---------------- install ----------------

    static int Install()
    {
        // An explicit /dir= wins, then the registered location, then the default.
        if (string.IsNullOrEmpty(targetDir)) targetDir = InstalledDir() ?? DefaultDir;
        if (!quiet && !AskOptions()) return 1602; // cancelled
        // Ends targetDir with a backslash so prefix checks compare whole folder names. With root
        // C:\RelluDiag\, an entry resolving to C:\RelluDiag2\x fails the check in ExtractPayload.
        targetDir = Path.GetFullPath(targetDir.TrimEnd('\\') + "\\");

        Log("RelluDiag " + BuildInfo.Version + " setup  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  ->  " + targetDir);
        if (!WaitClosed()) return 1602;

        Directory.CreateDirectory(targetDir);
        // Replace our own program folders wholesale (ecudb = ECU definitions) but
        // keep relludiag.ini (settings).
        foreach (var d in OwnDirs)
        {
            var p = Path.Combine(targetDir, d);
            // Deleting first means files dropped from a newer payload do not linger. relludiag.ini
            // lives outside these folders and is untouched.
            if (Directory.Exists(p)) Directory.Delete(p, true);
        }
        int n = ExtractPayload(targetDir);
        Log("Extracted " + n + " files");

        // CLIP launcher: CLIP runs  cscript c:\asde\asde.vbs  after writing the
        // vehicle to c:\asde\echange.txt.
        string vbs = Path.Combine(targetDir, "asde.vbs");
        // Written after extraction, so any asde.vbs from the payload is always replaced with one
        // pointing at this folder's exe.
        File.WriteAllText(vbs, LauncherVbs(Path.Combine(targetDir, ExeName)), Encoding.Unicode);

        string srcSelf = Assembly.GetExecutingAssembly().Location;
        string uninst = Path.Combine(targetDir, "uninstall.exe");
        // When setup runs as the installed uninstall.exe, copying onto itself would throw. Full
        // paths are compared case-insensitively to catch that.
        if (!string.Equals(Path.GetFullPath(srcSelf), Path.GetFullPath(uninst), StringComparison.OrdinalIgnoreCase))
            File.Copy(srcSelf, uninst, true);

        // relludiag must be able to write relludiag.ini and create save\ next to itself,
        // so Users may add folders here and modify what lies below the folder. They may
        // not add files, so no library can be placed beside the executables. Inheritance
        // (OI)(CI)(IO) keeps new files in subfolders writable. The program files
        // themselves (exe, dll, vbs) get their own ACL: Users may read and run them.
        string dirArg = "\"" + targetDir.TrimEnd('\\') + "\"";
        string iout;
        // /inheritance:r drops inherited entries and /grant:r replaces existing ones.
        // Administrators and SYSTEM get full control and Users get read and execute, all inherited
        // by files and subfolders. /C carries on past errors, and the exit code is only logged.
        int rc = Run("icacls.exe", dirArg + " /inheritance:r /grant:r *S-1-5-32-544:(OI)(CI)F *S-1-5-18:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX /C /Q", out iout);
        Log("icacls folder -> " + rc);
        // AD on the folder itself lets Users create subfolders, not files. (IO)M applies Modify
        // only to children, so Users cannot rename or delete the folder itself.
        rc = Run("icacls.exe", dirArg + " /grant *S-1-5-32-545:(AD) *S-1-5-32-545:(OI)(CI)(IO)M /C /Q", out iout);
        Log("icacls Users:Modify -> " + rc);
        // Only top-level files are matched. Files under ecudb or data keep the inherited rights.
        foreach (var pf in Directory.GetFiles(targetDir))
        {
            string ext = Path.GetExtension(pf);
            if (!ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".vbs", StringComparison.OrdinalIgnoreCase)) continue;
            // Removing inheritance here drops the inherited Users Modify entry, so only read and
            // execute remain for Users.
            rc = Run("icacls.exe", "\"" + pf + "\" /inheritance:r /grant:r *S-1-5-32-544:F *S-1-5-18:F *S-1-5-32-545:RX /C /Q", out iout);
            Log("icacls " + Path.GetFileName(pf) + " -> " + rc);
        }

        string exe = Path.Combine(targetDir, ExeName);
        string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "RelluDiag.lnk");
        Shortcut(lnk, exe, targetDir);
        string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "RelluDiag.lnk");
        // With /nodesktop, a desktop shortcut left by an earlier install is removed so the choice
        // also holds on upgrade.
        if (desktop) Shortcut(desk, exe, targetDir);
        else if (File.Exists(desk)) File.Delete(desk);

        RegisterUninstall(uninst, exe);

        // Informational only: a missing driver never fails the install.
        bool driver = DriverInstalled();
        Log(driver ? "Probe driver package found" : "No CLIP probe driver package found");
        WriteLog();

        string msg = Title + " " + BuildInfo.Version + " was installed in " + targetDir + ".";
        if (!driver)
            msg += "\n\nNo CLIP probe driver was found on this PC. Install ClipX64Drivers-setup.exe "
                 + "(or the RLT2002 x64 driver) before connecting the probe.";
        Show(msg, false);
        return 0;
    }

    static bool AskOptions()
    {
        var f = new Form();
        f.Text = Title + " " + BuildInfo.Version + " setup";
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.ClientSize = new Size(480, 170);
        f.Font = SystemFonts.MessageBoxFont;
        // An icon that cannot be extracted leaves the default form icon.
        try { f.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        var lbl = new Label();
        lbl.Text = "Install RelluDiag (Renault K-line diagnostics) into this folder:";
        lbl.SetBounds(12, 14, 456, 20);

        var box = new TextBox();
        box.Text = targetDir;
        box.SetBounds(12, 38, 370, 24);

        var browse = new Button();
        browse.Text = "Browse...";
        browse.SetBounds(388, 36, 80, 26);
        browse.Click += delegate
        {
            using (var fb = new FolderBrowserDialog())
            {
                fb.SelectedPath = box.Text;
                if (fb.ShowDialog(f) == DialogResult.OK)
                    box.Text = Path.GetFileName(fb.SelectedPath.TrimEnd('\\')).Equals(Title, StringComparison.OrdinalIgnoreCase)
                        ? fb.SelectedPath
                        : Path.Combine(fb.SelectedPath, Title);
            }
        };

        var desk = new CheckBox();
        desk.Text = "Desktop shortcut";
        desk.Checked = desktop;
        desk.SetBounds(12, 72, 300, 22);

        var hint = new Label();
        hint.Text = "The folder must stay writable: relludiag.exe keeps its log, settings and saved ECU data there.";
        hint.ForeColor = SystemColors.GrayText;
        hint.SetBounds(12, 98, 456, 20);

        var ok = new Button();
        ok.Text = "Install";
        ok.DialogResult = DialogResult.OK;
        ok.SetBounds(296, 130, 84, 28);
        var cancel = new Button();
        cancel.Text = "Cancel";
        cancel.DialogResult = DialogResult.Cancel;
        cancel.SetBounds(384, 130, 84, 28);

        f.Controls.AddRange(new Control[] { lbl, box, browse, desk, hint, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        if (f.ShowDialog() != DialogResult.OK) return false;

        var dir = box.Text.Trim();
        // Length under 4 rejects bare drive roots such as "C:\" (3 characters).
        if (dir.Length < 4 || !Path.IsPathRooted(dir))
        {
            Show("Choose a full folder path, for example " + DefaultDir + ".", true);
            return false;
        }
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Prefix match refuses any folder below Program Files; an empty path (none known) refuses
        // nothing. C:\ASDE is compared without its trailing backslash.
        if ((pf.Length > 0 && dir.StartsWith(pf, StringComparison.OrdinalIgnoreCase)) || dir.TrimEnd('\\').Equals(@"C:\ASDE", StringComparison.OrdinalIgnoreCase))
        {
            Show("Do not install into Program Files (relludiag.exe must be able to write next to itself) "
                 + "or into C:\\ASDE (used by CLIP). The default is " + DefaultDir + ".", true);
            return false;
        }
        targetDir = dir;
        desktop = desk.Checked;
        return true;
    }

    // Make sure relludiag.exe from the target folder is not running.
    // Returns false to (silently) cancel the setup.
    static bool WaitClosed()
    {
        string exe = Path.Combine(targetDir, ExeName);
        for (; ; )
        {
            bool running = false;
            foreach (var p in Process.GetProcessesByName("relludiag"))
            {
                // MainModule can throw for processes this one may not inspect. Those are treated
                // as not running from the target folder.
                try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) running = true; }
                catch { }
            }
            if (!running) return true;
            // With no one to ask, a quiet run fails; Main logs it and returns 1603.
            if (quiet) { Log("relludiag.exe is running"); throw new Exception("relludiag.exe is running from " + targetDir + ". Close it and run setup again."); }
            if (MessageBox.Show("RelluDiag is running. Close it and press Retry.",
                    Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                return false;
        }
    }

    static int ExtractPayload(string dir)
    {
        int n = 0;
        string root = Path.GetFullPath(dir);
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (s == null) throw new Exception("payload.zip missing from setup");
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                foreach (var e in zip.Entries)
                {
                    string rel = e.FullName.Replace('/', '\\');
                    if (rel.Length == 0 || rel.EndsWith("\\")) continue;
                    // Resolves ".." segments first, so an entry like ..\x lands outside root and
                    // fails the prefix test below. That throws and aborts the install, and entries
                    // already written stay on disk.
                    string dest = Path.GetFullPath(Path.Combine(root, rel));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("bad payload entry " + e.FullName);
                    // Only a relludiag.ini at the archive root is protected, and only when it
                    // already exists. Copies in subfolders are overwritten like any other file.
                    if (rel.Equals(IniName, StringComparison.OrdinalIgnoreCase) && File.Exists(dest))
                    { Log("Kept existing " + IniName); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (var src = e.Open())
                    using (var d = File.Create(dest))
                        src.CopyTo(d);
                    n++;
                }
        }
        return n;
    }

    // The CLIP launcher: CLIP writes the vehicle to c:\asde\echange.txt and runs
    //   cscript c:\asde\asde.vbs
    // Any arguments are passed on to relludiag.exe; without arguments it gets "initdbox 1".
    static string LauncherVbs(string exe)
    {
        return
            "option explicit\r\n" +
            "' CLIP launcher for " + Title + " (written by " + Title + " setup).\r\n" +
            "' CLIP runs  cscript c:\\asde\\asde.vbs  after writing the vehicle to c:\\asde\\echange.txt.\r\n" +
            "' To start RelluDiag from CLIP, keep a copy of the original c:\\asde\\asde.vbs and copy this file over it.\r\n" +
            "dim WshShell : Set WshShell = WScript.CreateObject(\"WScript.Shell\")\r\n" +
            "dim SaveCurrentDir : SaveCurrentDir = WshShell.CurrentDirectory\r\n" +
            "WshShell.Run \"\"\"%CommonProgramFiles%\\sagem sa\\DgIpSvr.vbs\"\"\"\r\n" +
            "WshShell.CurrentDirectory = \"C:\\asde\"\r\n" +
            "dim cmdLine : cmdLine = \"\"\"" + exe + "\"\"\"\r\n" +
            "if 0 < wscript.arguments.count then\r\n" +
            "    dim i : for i = 0 to wscript.arguments.count - 1\r\n" +
            "        cmdLine = cmdLine & \" \" & wscript.arguments(i)\r\n" +
            "    next\r\n" +
            "else\r\n" +
            "    cmdLine = cmdLine & \" initdbox 1\"\r\n" +
            "end if\r\n" +
            "WshShell.Run cmdLine, 1, true\r\n" +
            "WshShell.CurrentDirectory = SaveCurrentDir\r\n";
    }

    static void Shortcut(string lnk, string target, string workDir)
    {
        try
        {
            // Shortcut failures are logged and never abort the install.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object wsh = Activator.CreateInstance(t);   // late bound
            object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh,
                                      new object[] { lnk });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { workDir });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { Title + " diagnostics" });
            // ",0" selects the first icon in the target file.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { target + ",0" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            Log("Shortcut " + lnk);
        }
        catch (Exception e) { Log("Shortcut " + lnk + " not created: " + e.Message); }
    }

    static void RegisterUninstall(string uninst, string exe)
    {
        using (var k = Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", Title);
            k.SetValue("DisplayVersion", BuildInfo.Version);
            k.SetValue("Publisher", BuildInfo.Company);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", targetDir);
            // Quoted so a folder with spaces still parses as one path.
            k.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + uninst + "\" /uninstall /quiet");
            // These values hide the Modify and Repair buttons in Programs and Features.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes; 8000 is about 7.8 MB.
            k.SetValue("EstimatedSize", 8000, RegistryValueKind.DWord);
        }
    }

    static string InstalledDir()
    {
        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                // Returns null for a missing key, an empty value or any registry error, so callers
                // fall back to a default.
                if (k == null) return null;
                string dir = k.GetValue("InstallLocation") as string;
                return string.IsNullOrEmpty(dir) ? null : dir;
            }
        }
        catch { return null; }
    }

    // True when a CLIP probe driver package (JCAE USB/UMDF) is in the driver store.
    static bool DriverInstalled()
    {
        try
        {
            string inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            // oem*.inf are the third-party packages copied into the driver store. Unreadable ones
            // are skipped.
            foreach (var f in Directory.GetFiles(inf, "oem*.inf"))
            {
                string text;
                try { text = File.ReadAllText(f); } catch { continue; }
                foreach (var line in text.Split('\n'))      // match the CatalogFile line only,
                {                                           // never a Provider in translations
                    // Trim also drops the \r left by splitting CRLF text on \n.
                    string l = line.Trim();
                    if (!l.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase)) continue;
                    int eq = l.IndexOf('=');
                    if (eq < 0) continue;
                    // Quotes are stripped and the name lowercased so it can match the lowercase
                    // DriverCatalogs entries.
                    string cat = l.Substring(eq + 1).Trim().Trim('"').ToLowerInvariant();
                    if (Array.IndexOf(DriverCatalogs, cat) >= 0) return true;
                }
            }
        }
        catch { }
        return false;
    }

    // ---------------- uninstall ----------------

    static int Uninstall()
    {
        // Uninstall works on the folder holding this uninstaller. The registry location is used
        // only when relludiag.exe is not beside it; with neither, nothing is removed.
        targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        string hint = InstalledDir(); // a registry folder wins over a stray copy in temp
        if (!File.Exists(Path.Combine(targetDir, ExeName)))
        {
            // A download or temp folder is not an install: its files are left alone.
            if (string.IsNullOrEmpty(hint))
            {
                Show(Title + " is not installed in " + targetDir + ".", true);
                return 1603;
            }
            targetDir = hint.TrimEnd('\\') + "\\";
        }

        Log(Title + " " + BuildInfo.Version + " uninstall  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + targetDir);
        if (!quiet && MessageBox.Show("Remove " + Title + " from " + targetDir + "?\n\n"
                + "Settings (" + IniName + "), the log and saved ECU data (saved\\) are kept.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return 1602;
        if (!WaitClosed()) return 1602;

        string[] links =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "RelluDiag.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "RelluDiag.lnk"),
        };
        foreach (var l in links)
            try { if (File.Exists(l)) File.Delete(l); } catch { }
        foreach (var f in OwnFiles)
            try { File.Delete(Path.Combine(targetDir, f)); } catch { }
        foreach (var d in OwnDirs)
            try { string p = Path.Combine(targetDir, d); if (Directory.Exists(p)) Directory.Delete(p, true); } catch { }
        // Throws when the key is already gone; ignored so a repeated uninstall still finishes.
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey); } catch { }

        // The folder and this uninstaller disappear only after uninstall.exe has
        // exited, so a cmd.exe outlives it for a bounded number of seconds.
        string uninst = Path.Combine(targetDir, "uninstall.exe");
        // ping sends 4 echoes about a second apart, so cmd waits roughly 3 seconds for this
        // process to exit before deleting uninstall.exe. rmdir without /s removes the folder only
        // when it is empty, so a kept relludiag.ini or saved\ leaves the folder in place.
        var psi = new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 > nul & del /f /q \"" + uninst
                                     + "\" & rmdir \"" + targetDir.TrimEnd('\\') + "\"");
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        // A working directory inside targetDir would keep cmd's own handle on the folder and stop
        // rmdir.
        psi.WorkingDirectory = Path.GetTempPath(); // keep our own handle off the folder
        Process.Start(psi);

        Show("RelluDiag was removed.", false);
        return 0;
    }

    // ---------------- helpers ----------------

    static int Run(string file, string args, out string output)
    {
        var psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (var p = Process.Start(psi))
        {
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // ExitCode is only valid after the process has exited.
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static void Log(string line) { log.AppendLine(line); }

    static void WriteLog()
    {
        try
        {
            if (!string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir))
                File.AppendAllText(Path.Combine(targetDir, "setup.log"), log.ToString() + Environment.NewLine);
        }
        catch { }
    }

    static void Show(string message, bool error)
    {
        // Quiet runs show no message boxes at all, errors included; the exit code is the only
        // result.
        if (quiet) return;
        MessageBox.Show(message, Title, MessageBoxButtons.OK,
                        error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }
}

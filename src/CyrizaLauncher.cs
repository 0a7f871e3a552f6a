/*
 * Runs a Windows PowerShell script embedded as a manifest resource in this executable, reaching
 * the System.Management.Automation engine only through reflection. Main reads the -auto and -salir
 * switches and relaunches itself with the "runas" verb when not elevated. It then claims a global
 * named mutex for a single instance, bringing the existing window forward when the mutex is taken.
 * RunScript builds a runspace on Main's own STA thread, sets $CyrizaExe to the executable path and
 * passes the switches as script parameters. Failures are appended to a log under the common
 * application data folder and, unless in auto mode, shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// ============================================================
//  CYRIZA BOOST - Lanzador (.exe)
//  Ejecuta el .ps1 que va incrustado como recurso dentro del propio EXE,
//  usando el motor Windows PowerShell (System.Management.Automation).
// ============================================================

internal static class CyrizaLauncher
{
    /// <summary>
    /// Full strong name given to Assembly.Load in Main; since nothing references the engine at
    /// compile time, every engine type and member below is looked up by name.
    /// </summary>
    private const string SmaName = "System.Management.Automation, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";
    /// <summary>
    /// The "Global\" prefix places the mutex in the machine-wide namespace, so instances in
    /// different sessions see the same object.
    /// </summary>
    private const string MutexName = "Global\\NLXBOOST_Instancia";

    // Mutex global de instancia unica + activacion de la ventana de la otra instancia.
    private static Mutex instancia;
    /// <summary>
    /// Passed to AllowSetForegroundWindow before the elevated relaunch so that the new process may
    /// take the foreground.
    /// </summary>
    private const int ASFW_ANY = -1;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    // ---------- Log ----------
    private static string LogDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PanelOptimizador"); }
    }

    /// <summary>
    /// Swallows every error so that a failed log write never replaces the exception being reported;
    /// each entry is timestamped and tagged "[exe]".
    /// </summary>
    private static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(Path.Combine(LogDir, "errores.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [exe] " + msg + "\r\n", Encoding.UTF8);
        }
        catch { }
    }

    // El .ps1 va DENTRO del exe: si falla, el stack trace no puede
    // señalar la línea del script. PositionMessage si puede (ErrorRecord via
    // reflection).
    private static string LineaScript(Exception ex)
    {
        // Walks ErrorRecord, then InvocationInfo, then PositionMessage by name, because those
        // types live in the dynamically loaded engine; any missing link yields null through ?. and
        // the method returns "", so ordinary exceptions add nothing.
        try
        {
            object er = ex.GetType().GetProperty("ErrorRecord")?.GetValue(ex, null);
            object ii = er?.GetType().GetProperty("InvocationInfo")?.GetValue(er, null);
            string msg = ii?.GetType().GetProperty("PositionMessage")?.GetValue(ii, null) as string;
            return string.IsNullOrEmpty(msg) ? "" : "\r\n  en el script: " + msg;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns false on any failure, which sends Main down the relaunch path.
    /// </summary>
    private static bool IsAdmin()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(
                WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // Toma el mutex de instancia, esperando como maximo esperaMs.
    private static bool TomarInstancia(int esperaMs)
    {
        // Returns true when the mutex cannot be created at all (after logging), so a mutex problem
        // never blocks the launch; Main probes with 0 ms normally and waits up to 60000 ms with
        // -salir.
        try
        {
            instancia = new Mutex(false, MutexName);
            try
            {
                return instancia.WaitOne(esperaMs, false);
            }
            catch (AbandonedMutexException)
            {
                // La otra instancia murió sin liberarlo: igual quedamos marcados.
                return true;
            }
        }
        catch (Exception ex) { Log("mutex: " + ex.Message); return true; }
    }

    /// <summary>
    /// Matches processes by this executable's name, skipping itself and processes without a main
    /// window, and stops at the first match; false tells Main to show its notice instead.
    /// </summary>
    private static bool ActivarOtraInstancia()
    {
        Process yo = Process.GetCurrentProcess();
        foreach (Process otra in Process.GetProcessesByName(yo.ProcessName))
        {
            if (otra.Id == yo.Id || otra.MainWindowHandle == IntPtr.Zero) continue;
            if (IsIconic(otra.MainWindowHandle)) ShowWindow(otra.MainWindowHandle, 9);
            AllowSetForegroundWindow(otra.Id);
            SetForegroundWindow(otra.MainWindowHandle);
            return true;
        }
        return false;
    }

    // Argumentos para re-lanzar el exe: citar si hay espacios, comillas o
    // va vacío.
    private static string Quote(string a)
    {
        // Los argumentos sin espacios ni comillas ya son correctos por sí solos.
        if (a.Length > 0 && a.IndexOfAny(new [] { ' ', '\t', '"' }) < 0) return a;
        // Reglas de argv[] de Windows:
        //   n backslashes antes de una comilla -> 2n+1 backslashes + la comilla
        //   n backslashes al final              -> 2n
        var sb = new StringBuilder("\"");
        // Counts pending backslashes; they are written only when the next character shows how to
        // escape them. Example: say "hi" becomes "say \"hi\"", an empty argument becomes "", and
        // C:\a b\ becomes "C:\a b\\".
        int backslashes = 0;
        foreach (char c in a)
        {
            if (c == '\\')
            {
                backslashes++;
            }
            else
            {
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                backslashes = 0;
                sb.Append(c);
            }
        }
        // Trailing backslashes are doubled so they do not escape the closing quote.
        sb.Append('\\', backslashes * 2);
        return sb.Append('"').ToString();
    }

    // El script PowerShell que va incrustado como recurso en este mismo exe.
    private static string ReadScript()
    {
        // StreamReader lee directamente el recurso del manifiesto.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PanelOptimizador.ps1"))
        using (var sr = new StreamReader(s, Encoding.UTF8, true))
        {
            // Reads the whole resource, detecting a byte order mark if present; any failure here
            // propagates to Main's catch, where it is logged.
            return sr.ReadToEnd();
        }
    }

    // Busca un metodo publico no generico por nombre y numero de parametros.
    private static MethodInfo FindMethod(Type t, string name, int nParams)
    {
        // Create and Invoke have overloads with the same parameter count, some generic, so the
        // first non-generic match is returned, or null when none fits.
        foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
        {
            if (m.Name == name && !m.IsGenericMethod && m.GetParameters().Length == nParams) return m;
        }
        return null;
    }

    public static void RunScript(Assembly sma, string script, string exePath, bool auto, bool salir, bool useCurrentThread)
    {
        // throwOnError is true, so a missing engine type throws here instead of failing later with
        // a null.
        Type issT = sma.GetType("System.Management.Automation.Runspaces.InitialSessionState", true);
        Type rfT = sma.GetType("System.Management.Automation.Runspaces.RunspaceFactory", true);
        Type rsT = sma.GetType("System.Management.Automation.Runspaces.Runspace", true);
        Type ptoT = sma.GetType("System.Management.Automation.Runspaces.PSThreadOptions", true);
        Type psT = sma.GetType("System.Management.Automation.PowerShell", true);

        object iss = issT.GetMethod("CreateDefault", Type.EmptyTypes).Invoke(null, null);
        object rs = rfT.GetMethod("CreateRunspace", new[] { issT }).Invoke(null, new[] { iss });
        // Apartment and thread options must be set before Open; UseCurrentThread makes the script
        // run on Main's STA thread. ApartmentState is set only if the property exists.
        if (useCurrentThread)
        {
            PropertyInfo ap = rsT.GetProperty("ApartmentState");
            if (ap != null)
                ap.SetValue(rs, ApartmentState.STA, null);
            rsT.GetProperty("ThreadOptions").SetValue(rs, Enum.Parse(ptoT, "UseCurrentThread"), null);
        }
        rsT.GetMethod("Open", Type.EmptyTypes).Invoke(rs, null);
        try
        {
            // The variable is defined before the script is added, so the script can read
            // $CyrizaExe from its first line.
            object proxy = rsT.GetProperty("SessionStateProxy").GetValue(rs, null);
            proxy.GetType().GetMethod("SetVariable", new[] { typeof(string), typeof(object) })
                .Invoke(proxy, new object[] { "CyrizaExe", exePath });

            object pipeline = FindMethod(psT, "Create", 0).Invoke(null, null);
            psT.GetProperty("Runspace").SetValue(pipeline, rs, null);
            psT.GetMethod("AddScript", new[] { typeof(string) }).Invoke(pipeline, new object[] { script });
            MethodInfo addp = psT.GetMethod("AddParameter", new[] { typeof(string), typeof(object) });
            // Switches are passed as named parameters only when true, and are otherwise left out.
            if (auto) addp.Invoke(pipeline, new object[] { "Auto", true });
            if (salir) addp.Invoke(pipeline, new object[] { "Salir", true });
            try
            {
                FindMethod(psT, "Invoke", 0).Invoke(pipeline, null);
            }
            catch (TargetInvocationException tie)
            {
                // "exit N" del .ps1 llega como ExitException (interna de S.M.A):
                // no es un error.
                Exception inner = tie.InnerException ?? tie;
                // Any other failure is rethrown unwrapped, so Main logs the engine's own exception
                // and LineaScript can find its ErrorRecord.
                if (inner.GetType().Name != "ExitException") throw inner;
            }
        }
        finally
        {
            // Close errors are swallowed so they cannot hide an exception thrown by the script.
            try { rsT.GetMethod("Close", Type.EmptyTypes).Invoke(rs, null); } catch { }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string exePath = Assembly.GetExecutingAssembly().Location;
        bool auto = false, salir = false;

        var sb = new StringBuilder();
        // Switches match case-insensitively in both "-" and "/" forms, but every argument is
        // quoted and kept for a possible relaunch.
        foreach (var a in args)
        {
            string al = a.ToLowerInvariant();
            if (al == "-auto" || al == "/auto") auto = true;
            if (al == "-salir" || al == "/salir") salir = true;
            sb.Append(Quote(a)).Append(' ');
        }

        // Elevación: si no somos admin, re-lanzar con "runas" (UAC)
        if (!IsAdmin())
        {
            try
            {
                // The elevated copy receives the same arguments; this process exits with 0 whether
                // it started or the prompt was refused.
                var psi = new ProcessStartInfo(exePath, sb.ToString().Trim());
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                AllowSetForegroundWindow(ASFW_ANY);
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                if (!auto)
                    MessageBox.Show("CYRIZA OPTIMIZER necesita permisos de administrador para optimizar el sistema.\n\n" + ex.Message,
                        "CYRIZA OPTIMIZER", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return 0;
        }

        if (salir)
        {
            // The mutex belongs to the thread that took it, so this thread sleeps forever to keep
            // ownership; being a background thread, it does not keep the process alive. Its result
            // is ignored and the script runs anyway.
            var hold = new Thread(() => { TomarInstancia(60000); Thread.Sleep(Timeout.Infinite); });
            hold.IsBackground = true;
            hold.Start();
        }
        else if (!TomarInstancia(0))
        {
            // Otra instancia ya corre: traerla al frente o avisar.
            if (!auto && !ActivarOtraInstancia())
                MessageBox.Show("CYRIZA OPTIMIZER ya se está ejecutando en segundo plano (optimización automática).\n\nIntenta de nuevo en unos minutos.",
                    "CYRIZA OPTIMIZER", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The notice appears only outside auto mode and when no window could be brought
            // forward.
            return 0;
        }

        // Set on this process before any runspace exists, so the engine reads it as the execution
        // policy for the embedded script.
        Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", "Bypass");

        try
        {
            Assembly sma = Assembly.Load(SmaName);
            // Runspace en el hilo actual (UseCurrentThread), en STA.
            RunScript(sma, ReadScript(), exePath, auto, salir, true);
            return 0;
        }
        catch (Exception ex)
        {
            // Logs the full exception plus the script position when there is one; exit code 1 is
            // returned only from this path.
            Log(ex.ToString() + LineaScript(ex));
            if (!auto)
                MessageBox.Show("CYRIZA OPTIMIZER no pudo iniciar.\n\n" + ex.Message +
                                "\n\nDetalles en C:\\ProgramData\\PanelOptimizador\\errores.log",
                    "CYRIZA OPTIMIZER", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

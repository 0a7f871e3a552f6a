using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Management.Automation.Runspaces;

// ============================================================
//  STAND-IN de System.Management.Automation 3.0 (Windows PowerShell)
//  Solo para Linux/Mono: no es el motor. Tiene solo lo que usa el lanzador
//  y pasa el script a PowerShell 7 (pwsh, en el PATH) y espera a que acabe.
// ============================================================

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) { return new Runspace(); }
    }

    // Las variables quedan aqui hasta que Invoke las pasa a pwsh.
    public class SessionStateProxy
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        public void SetVariable(string name, object value) { Variables[name] = value; }
    }

    public class Runspace
    {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();

        // Nada que abrir ni cerrar: cada Invoke arranca su propio pwsh.
        public void Open() { }
        public void Close() { }
    }
}

namespace System.Management.Automation
{
    public class InvocationInfo
    {
        public string PositionMessage { get; internal set; }
    }

    public class ErrorRecord
    {
        public InvocationInfo InvocationInfo { get; } = new InvocationInfo();
    }

    // Error que detiene el script, con la posicion que da pwsh ("At line:N char:M").
    public class RuntimeException : Exception
    {
        public RuntimeException(string message, string position) : base(message)
        {
            ErrorRecord.InvocationInfo.PositionMessage = position;
        }

        public ErrorRecord ErrorRecord { get; } = new ErrorRecord();
    }

    // "exit N" del script con N distinto de 0.
    public class ExitException : Exception
    {
        public ExitException(int code) : base("exit " + code) { }
    }

    public class PowerShell
    {
        private string script;
        private readonly StringBuilder parametros = new StringBuilder();

        public Runspace Runspace { get; set; }

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddScript(string script) { this.script = script; return this; }

        public PowerShell AddParameter(string name, object value)
        {
            parametros.Append(" -").Append(name).Append(':').Append(Literal(value));
            return this;
        }

        // Valor como literal de PowerShell.
        private static string Literal(object value)
        {
            if (value is bool) return (bool)value ? "$true" : "$false";
            return "'" + Convert.ToString(value).Replace("'", "''") + "'";
        }

        // El script va como scriptblock desde texto (sin archivo), asi pwsh da "At line:N"
        // contando desde su primera linea; un error que lo detiene vuelve en error.txt.
        public void Invoke()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sma-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string scriptPath = Path.Combine(dir, "script.ps1"), errorPath = Path.Combine(dir, "error.txt");
                File.WriteAllText(scriptPath, script, Encoding.UTF8);
                var sb = new StringBuilder();
                foreach (var v in Runspace.SessionStateProxy.Variables)
                    sb.Append('$').Append(v.Key).Append(" = ").Append(Literal(v.Value)).Append('\n');
                sb.Append("try { & ([scriptblock]::Create([IO.File]::ReadAllText(").Append(Literal(scriptPath))
                  .Append(")))").Append(parametros).Append(" }\n")
                  .Append("catch { [IO.File]::WriteAllText(").Append(Literal(errorPath))
                  .Append(", $_.Exception.Message + [char]0 + $_.InvocationInfo.PositionMessage); exit 1 }\n");
                string wrapper = Path.Combine(dir, "run.ps1");
                File.WriteAllText(wrapper, sb.ToString(), Encoding.UTF8);

                var psi = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -File \"" + wrapper + "\"");
                psi.UseShellExecute = false;
                int code;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    code = p.ExitCode;
                }
                if (File.Exists(errorPath))
                {
                    string[] partes = File.ReadAllText(errorPath).Split('\0');
                    throw new RuntimeException(partes[0], partes[1]);
                }
                if (code != 0) throw new ExitException(code);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}

/*
 * Tests the launcher type loaded by reflection: its static Main runs on a fresh thread, and
 * RunScript and Quote are called directly, checking TEMP cleanup, log output and argv quoting.
 * Tests share process-wide state, namely the TEMP environment variable (set by three tests) and a
 * named mutex. PorNombre orders cases by method name, giving Auto, Error, Instancia, Quote,
 * RunScript.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// Pruebas del lanzador, en el orden de sus nombres: Instancia va despues de Auto y Error,
// porque con -salir el exe se queda el mutex hasta que acaba el proceso.
[TestCaseOrderer("PorNombre", "CyrizaLauncher.Tests")]
public class CyrizaLauncherTests
{
    private const BindingFlags Todos = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Passing true makes a missing launcher type throw rather than leave Launcher null.
    /// </summary>
    private static readonly Type Launcher = Type.GetType("CyrizaLauncher, CyrizaLauncher", true);

    // Main en un hilo propio que termina: la siguiente ejecucion encuentra el mutex abandonado.
    private static int Main(params string[] args)
    {
        int rc = -1;
        // The args array is wrapped in an object[] so Invoke passes it as Main's single string[]
        // parameter instead of spreading it.
        var t = new Thread(() => rc = (int)Launcher.GetMethod("Main", Todos).Invoke(null, new object[] { args }));
        t.Start();
        t.Join();
        return rc;
    }

    // Carpeta TEMP de prueba con archivos y una subcarpeta.
    private static string Temp()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cyriza-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.tmp"), "a");
        File.WriteAllText(Path.Combine(dir, "sub", "b.tmp"), "b");
        // Setting TEMP affects the whole process, so each later test sees the last value set here.
        Environment.SetEnvironmentVariable("TEMP", dir);
        return dir;
    }

    [Fact]
    public void Auto_VaciaTemp()
    {
        string dir = Temp();
        Assert.Equal(0, Main("-auto"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }

    [Fact]
    public void Error_SinTemp_AnotaEnLog()
    {
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PanelOptimizador", "errores.log");
        // Only bytes appended after this length are checked; for a 500-byte log, Skip(500) keeps
        // just this run's lines.
        long antes = File.Exists(log) ? new FileInfo(log).Length : 0;
        // Removing TEMP makes the script stop with an error, which Main must turn into exit code 1
        // and a log entry.
        Environment.SetEnvironmentVariable("TEMP", null);
        Assert.Equal(1, Main("-auto"));
        string nuevo = Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)antes).ToArray());
        Assert.Contains("[exe] System.Management.Automation.RuntimeException", nuevo);
        Assert.Contains("en el script: At line:", nuevo);
        Assert.Contains("$env:TEMP", nuevo);
    }

    [Fact]
    public void Instancia_OtraEnMarcha()
    {
        var tomado = new ManualResetEvent(false);
        var fin = new ManualResetEvent(false);
        var otra = new Thread(() =>
        {
            // Abandonado por el Main anterior: igual queda tomado por este hilo.
            try { new Mutex(false, "Global\\NLXBOOST_Instancia").WaitOne(); } catch (AbandonedMutexException) { }
            tomado.Set();
            fin.WaitOne();
        });
        otra.Start();
        tomado.WaitOne();
        string dir = Temp();
        Assert.Equal(0, Main("-auto"));
        // Two entries (a.tmp and sub) remain, so the script did not run while the mutex was held,
        // though Main still returned 0.
        Assert.Equal(2, Directory.EnumerateFileSystemEntries(dir).Count());
        // -salir no espera al mutex: el script corre igual.
        Assert.Equal(0, Main("-auto", "-salir"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
        fin.Set();
        otra.Join();
    }

    [Fact]
    public void RunScript_VariableSwitchesYExit()
    {
        string salida = Path.GetTempFileName();
        Assembly sma = Assembly.Load("System.Management.Automation, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
        string script = "param([switch]$Auto, [switch]$Salir)\nSet-Content -LiteralPath '" + salida +
                        "' \"$CyrizaExe|$Auto|$Salir\"\nexit 3";
        // The file content "exe|False|True" shows $Auto unset and $Salir set; exit 3 does not make
        // this call throw.
        Launcher.GetMethod("RunScript").Invoke(null, new object[] { sma, script, "C:\\Mis Apps\\Cyriza.exe", false, true, true });
        Assert.Equal("C:\\Mis Apps\\Cyriza.exe|False|True", File.ReadAllText(salida).Trim());
    }

    [Fact]
    public void Quote_ReglasDeArgv()
    {
        Func<string, string> quote = a => (string)Launcher.GetMethod("Quote", Todos).Invoke(null, new object[] { a });
        Assert.Equal("-auto", quote("-auto"));
        Assert.Equal("C:\\dir\\", quote("C:\\dir\\"));
        Assert.Equal("\"\"", quote(""));
        Assert.Equal("\"a b\"", quote("a b"));
        // The backslash before the quote is doubled and the quote escaped, so a\"b becomes
        // "a\\\"b".
        Assert.Equal("\"a\\\\\\\"b\"", quote("a\\\"b"));
        // The trailing backslash is doubled only because closing quotes follow it; without spaces
        // it stays as is.
        Assert.Equal("\"C:\\mi dir\\\\\"", quote("C:\\mi dir\\"));
    }
}

public class PorNombre : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> casos) where T : ITestCase
    {
        // Ordinal comparison keeps the order independent of culture.
        return casos.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}

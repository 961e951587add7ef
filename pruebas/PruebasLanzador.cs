/*
 * Runs the compiled installer launcher as a child process and checks what it leaves on disk. Each
 * test gets its own temporary root holding tmp, home and zip folders, two ready-made zips, a PIN
 * file and an answers JSON, and Dispose deletes the root afterwards. Lanzar starts the executable
 * that sits next to the test assembly. It puts the nearest stubs folder first on PATH, points
 * TMPDIR and HOME into the root, and returns the exit code with stdout and stderr joined. Instalar
 * adds the usual test-mode flags, and the tests then inspect tmp/weldeRen-prueba or the home
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

/**
 * Explicación:
 * Corre el lanzador compilado como lo corre un usuario: como proceso, con el sustituto de PowerShell
 * (stubs/) y pwsh en el PATH, la entrada redirigida (Pausa no espera) y TMPDIR y HOME propios.
 */
public class PruebasLanzador : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a separate root and no
    /// test sees another's files.
    /// </summary>
    private readonly string raiz = Directory.CreateTempSubdirectory("pruebas_weldeRen_").FullName;
    private string Tmp => Path.Combine(raiz, "tmp");
    private string Casa => Path.Combine(raiz, "casa");
    private string Zips => Path.Combine(raiz, "zips");
    private string Nip => Path.Combine(raiz, "nip.txt");
    private string Respuestas => Path.Combine(raiz, "respuestas.json");
    /// <summary>
    /// Test mode installs here, under the redirected TMPDIR.
    /// </summary>
    private string Prueba => Path.Combine(Tmp, "weldeRen-prueba");

    public PruebasLanzador()
    {
        foreach (var d in new[] { Tmp, Casa, Zips })
            Directory.CreateDirectory(d);
        // Dos zips ya bajados, cada uno con un archivo que lleva su nombre.
        foreach (var nombre in new[] { "terminal", "datos" })
        {
            // Each zip holds one entry whose text equals its name; for example, terminal.zip holds
            // terminal.txt containing "terminal", which the install test reads back.
            using var zip = ZipFile.Open(Path.Combine(Zips, nombre + ".zip"), ZipArchiveMode.Create);
            using var w = new StreamWriter(zip.CreateEntry(nombre + ".txt").Open());
            w.Write(nombre);
        }
        File.WriteAllText(Nip, "4321\n");
        // The company name contains non-ASCII letters, so the test also checks that they reach
        // weldeRen.json unchanged.
        File.WriteAllText(Respuestas, "{\"empresa\": \"Soldaduras Ñandú\"}");
    }

    /// <summary>
    /// The recursive delete also removes everything the launcher wrote under the redirected HOME
    /// and TMPDIR.
    /// </summary>
    public void Dispose() => Directory.Delete(raiz, recursive: true);

    private (int Codigo, string Salida) Lanzar(params string[] args) => Lanzar(args, elevado: false);

    // Con elevado, los argumentos van en una sola línea armada con Entre, como la recibe la copia elevada.
    private (int Codigo, string Salida) Lanzar(string[] args, bool elevado)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Instalar-weldeRen-Servidor"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (elevado)
        {
            // Reflection calls the launcher's own private static Entre, so each argument is quoted
            // exactly as the launcher quotes it. If the type or method is missing, a
            // NullReferenceException is thrown.
            var entre = Type.GetType("Lanzador, Instalar-weldeRen-Servidor")!.GetMethod("Entre", BindingFlags.NonPublic | BindingFlags.Static)!;
            psi.Arguments = string.Join(' ', args.Select(a => (string)entre.Invoke(null, [a])!));
        }
        else
            foreach (var a in args)
                psi.ArgumentList.Add(a);
        var carpeta = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder to the first ancestor that contains stubs. If no
        // ancestor has one, Parent becomes null and the loop throws.
        while (!Directory.Exists(Path.Combine(carpeta.FullName, "stubs")))
            carpeta = carpeta.Parent!;
        var herramientas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools");
        // stubs comes first on PATH, so its pwsh substitute is found before any real pwsh.
        psi.Environment["PATH"] = string.Join(Path.PathSeparator, Path.Combine(carpeta.FullName, "stubs"), herramientas, psi.Environment["PATH"]);
        psi.Environment["TMPDIR"] = Tmp;
        psi.Environment["HOME"] = Casa;
        // Without XDG_DATA_HOME, the user install lands under HOME/.local/share, which is the path
        // the --sin-admin test checks.
        psi.Environment.Remove("XDG_DATA_HOME");
        using var p = Process.Start(psi)!;
        // stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot stall the child while the test waits on stdout.
        var error = p.StandardError.ReadToEndAsync();
        var salida = p.StandardOutput.ReadToEnd() + error.Result;
        p.WaitForExit();
        return (p.ExitCode, salida);
    }

    private (int Codigo, string Salida) Instalar(params string[] mas) =>
        Lanzar(new[] { "--modo-prueba", "--silencioso", $"--instaladores={Zips}", $"--nip-archivo={Nip}", $"--respuestas={Respuestas}" }.Concat(mas).ToArray());

    [Fact]
    public void AyudaMuestraLasOpcionesSinExtraerNada()
    {
        foreach (var opcion in new[] { "--ayuda", "-h", "/?" })
        {
            var (codigo, salida) = Lanzar(opcion);
            Assert.Equal(0, codigo);
            Assert.Contains("--solo-ver", salida);
            Assert.Contains("--desinstalar", salida);
            // Asking for help must leave TMPDIR empty, meaning nothing was extracted.
            Assert.Empty(Directory.EnumerateFileSystemEntries(Tmp));
        }
    }

    [Fact]
    public void InstalaCadaZipEnSuCarpetaConLasRespuestasYElNip()
    {
        var (codigo, salida) = Instalar();
        Assert.True(codigo == 0, salida);
        Assert.Equal("terminal", File.ReadAllText(Path.Combine(Prueba, "terminal", "terminal.txt")));
        Assert.Equal("datos", File.ReadAllText(Path.Combine(Prueba, "datos", "datos.txt")));
        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(Prueba, "weldeRen.json"))).RootElement;
        Assert.Equal("Soldaduras Ñandú", json.GetProperty("empresa").GetString());
        Assert.Equal("4321", json.GetProperty("nip").GetString());
        // After a successful install, the PIN and answers files are gone and no
        // weldeRen_instalador_ folder remains in TMPDIR.
        Assert.False(File.Exists(Nip) || File.Exists(Respuestas));
        Assert.Empty(Directory.GetDirectories(Tmp, "weldeRen_instalador_*"));
    }

    [Fact]
    public void RelanzarElevadoPasaEnteraUnaCarpetaConEspacioYBarraAlFinal()
    {
        var conEspacio = Path.Combine(raiz, "zips bajados");
        Directory.Move(Zips, conEspacio);
        // The folder path has a space and ends in a backslash, and it must still arrive through
        // Entre's quoting as one intact argument; the zips are only found if it does.
        var (codigo, salida) = Lanzar(["--modo-prueba", "--silencioso", $"--instaladores={conEspacio}\\", $"--nip-archivo={Nip}"], elevado: true);
        Assert.True(codigo == 0, salida);
        Assert.True(File.Exists(Path.Combine(Prueba, "terminal", "terminal.txt")));
    }

    [Fact]
    public void SoloVerCuentaLosPasosSinCambiarNada()
    {
        var (codigo, salida) = Instalar("--solo-ver");
        Assert.True(codigo == 0, salida);
        Assert.Contains("terminal.zip", salida);
        Assert.False(Directory.Exists(Prueba));
        // With --solo-ver, nothing is installed and both input files stay in place.
        Assert.True(File.Exists(Nip) && File.Exists(Respuestas));
    }

    [Fact]
    public void DesinstalarSacaRespaldoYQuitaLaCarpeta()
    {
        Assert.Equal(0, Instalar().Codigo);
        var (codigo, salida) = Lanzar("--desinstalar", "--modo-prueba");
        Assert.True(codigo == 0, salida);
        Assert.False(Directory.Exists(Prueba));
        // Single fails unless HOME holds exactly one backup zip.
        using var respaldo = ZipFile.OpenRead(Directory.GetFiles(Casa, "weldeRen-respaldo-*.zip").Single());
        Assert.Contains(respaldo.Entries, e => e.FullName == "terminal/terminal.txt");
    }

    [Fact]
    public void SinAdminInstalaEnLaCarpetaDelUsuario()
    {
        var (codigo, salida) = Lanzar("--sin-admin", $"--instaladores={Zips}", $"--nip-archivo={Nip}");
        Assert.True(codigo == 0, salida);
        Assert.True(File.Exists(Path.Combine(Casa, ".local", "share", "weldeRen", "datos", "datos.txt")));
    }

    [Fact]
    public void SilenciosoSinNipOSinZipsFallaSinInstalar()
    {
        var vacia = Directory.CreateDirectory(Path.Combine(raiz, "vacia")).FullName;
        // The first call has no PIN file and the second has an empty zip folder; each must exit
        // with 1.
        Assert.Equal(1, Lanzar("--silencioso", $"--instaladores={Zips}").Codigo);
        Assert.Equal(1, Lanzar("--silencioso", $"--instaladores={vacia}", $"--nip-archivo={Nip}").Codigo);
        Assert.False(Directory.Exists(Path.Combine(Casa, ".local", "share", "weldeRen")));
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

/**
 * Lanzador único para weldeRen: pide permiso de administrador, extrae el paquete embebido en un
 * directorio temporal, ejecuta el script Instalar-weldeRen-Servidor.ps1 con PowerShell de Windows
 * y borra TODO al terminar.
 */
internal static class Lanzador
{
    static int Main(string[] args)
    {
        // Lets accented messages show correctly in the console.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // Help exits before elevation or extraction, so it never prompts or writes files.
        if (args.Any(a => a == "--ayuda" || a == "-h" || a == "/?"))
        {
            Console.WriteLine(
                "Instalar weldeRen Servidor\n" +
                "  (sin opciones)   instala weldeRen en esta computadora\n" +
                "  --solo-ver       cuenta todo lo que haría, sin cambiar nada\n" +
                "  --sin-admin      instala SIN administrador (todo en la carpeta del usuario)\n" +
                "  --silencioso     instala a distancia, sin ventanas ni preguntas (usa --respuestas=ARCHIVO.json y/o --nip-archivo=ARCHIVO; se borran al leerlos)\n" +
                "  --instaladores=CARPETA   donde estan la terminal y los zips ya bajados (por omision, junto a este .exe)\n" +
                "  --modo-prueba    ensayo en una carpeta temporal\n" +
                "  --desinstalar    quita weldeRen (saca un respaldo antes)");
            return 0;
        }

        var soloVer = args.Contains("--solo-ver");
        var modoPrueba = args.Contains("--modo-prueba");
        var sinAdmin = args.Contains("--sin-admin");
        var silencioso = args.Contains("--silencioso"); // instalación desatendida (usable por RMM)

        // Pedir permiso de administrador relanzando este mismo .exe elevado (UAC lo maneja aquí).
        // La simulación, el modo de prueba, el modo sin admin y el silencioso no piden administrador.
        if (!soloVer && !modoPrueba && !sinAdmin && !silencioso && !EsAdministrador() && Environment.UserInteractive && !Console.IsInputRedirected)
        {
            try
            {
                var psi = new ProcessStartInfo(Environment.ProcessPath!, string.Join(' ', args.Select(Entre)))
                {
                    // Verb "runas" only takes effect with shell execute, so this must be true.
                    UseShellExecute = true,
                    Verb = "runas",
                };
                using var p = Process.Start(psi);
                p?.WaitForExit();
                // Returns the elevated copy's exit code. If Process.Start returns null, it returns 1.
                return p?.ExitCode ?? 1;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Si no se dio el permiso, seguir: sin admin se instala solo en la carpeta del usuario.
                // Aquí no debe ser desatendido/silencioso (ese camino siempre es sin admin).
                Console.WriteLine("No se dio el permiso de administrador: se instala SIN administrador, solo para tu usuario.");
            }
        }

        // Carpeta temporal única
        var temp = Path.Combine(Path.GetTempPath(), "weldeRen_instalador_" + Guid.NewGuid().ToString("N")[..8]);

        try
        {
            using var recurso = typeof(Lanzador).Assembly.GetManifestResourceStream("paquete.zip");
            // If we leave here, temp was never created. Directory.Delete in finally then throws
            // DirectoryNotFoundException, an IOException, which is swallowed.
            if (recurso is null)
            {
                Console.WriteLine("Este instalador está incompleto (no trae el paquete). Vuelve a bajarlo.");
                Pausa();
                return 1;
            }

            Directory.CreateDirectory(temp);
            using (var zip = new ZipArchive(recurso))
                zip.ExtractToDirectory(temp);

            var script = Path.Combine(temp, "Instalar-weldeRen-Servidor.ps1");
            var psArgs = new List<string>();
            // Los argumentos se pasan en el mismo orden: "--nombre-largo=valor" se vuelve
            // "-NombreLargo" "valor" para PowerShell; lo que no empieza con "--" va tal cual.
            foreach (var a in args)
            {
                if (!a.StartsWith("--"))
                {
                    psArgs.Add(a);
                    continue;
                }
                // Worked example: "--instaladores=C:\x" becomes "-Instaladores" "C:\x", and
                // "--solo-ver" becomes "-SoloVer". Split with a limit of 2 keeps any later '='
                // inside the value. RemoveEmptyEntries keeps p[0] from failing on doubled dashes.
                var partes = a[2..].Split('=', 2);
                var nombre = string.Concat(partes[0].Split('-', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
                psArgs.Add("-" + nombre);
                if (partes.Length == 2)
                    psArgs.Add(partes[1]);
            }

            // Full path to Windows PowerShell, not a PATH lookup, so another powershell.exe on
            // PATH is never picked up.
            var psi = new ProcessStartInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                // Must be false so that psi.Environment is honored, which passes
                // WELDEREN_CARPETA_EXE to the child.
                UseShellExecute = false,
                WorkingDirectory = temp,
            };
            // Se le pasa al script la carpeta donde está el .exe.
            var carpetaExe = Path.GetDirectoryName(Environment.ProcessPath);
            // ProcessPath can be null.
            if (!string.IsNullOrEmpty(carpetaExe))
                psi.Environment["WELDEREN_CARPETA_EXE"] = carpetaExe;
            // Options for powershell.exe must come before -File. Everything after the script path
            // goes to the script itself.
            foreach (var a in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script }.Concat(psArgs))
                psi.ArgumentList.Add(a);

            using var proc = Process.Start(psi)!;
            proc.WaitForExit();

            // Pausar si falló o si fue simulación, para que no se pierda el mensaje;
            // en modo silencioso nunca se pausa.
            if (!silencioso && (proc.ExitCode != 0 || soloVer))
                Pausa();
            return proc.ExitCode;
        }
        finally
        {
            // Borrar todo: no queda ningún archivo tirado
            try { Directory.Delete(temp, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /** true si el proceso ya corre elevado (administrador). */
    private static bool EsAdministrador()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /** Escapa un argumento para re-lanzar el .exe elevado con Process.Start; las barras antes de una
     * comilla, o al final (antes de la comilla de cierre), se doblan para que no la escapen. */
    private static string Entre(string a) =>
        a.Contains(' ') || a.Contains('"') ? "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"" : a;

    /** Espera una tecla para que no se cierre la ventanita. Puede que no haya consola. */
    private static void Pausa()
    {
        // With redirected input, it returns without waiting, so unattended runs never block.
        if (Console.IsInputRedirected) return;
        Console.WriteLine("\nPresiona Enter para cerrar esta ventana.");
        Console.ReadLine();
    }
}

<#
 Instalador de weldeRen Servidor, dentro del paquete que extrae el lanzador (Lanzador.cs). Instala desde
 la terminal y los zips ya bajados: cada zip va a su propia carpeta y las respuestas, con el NIP, a
 weldeRen.json. También quita weldeRen (con respaldo antes) y, con -SoloVer, solo cuenta lo que haría.
 Corre en PowerShell de Windows 5.1 y en PowerShell 7; se guarda en UTF-8 con BOM por los acentos.
#>
[CmdletBinding()]
param(
    [switch]$SoloVer,
    [switch]$ModoPrueba,
    [switch]$SinAdmin,
    [switch]$Silencioso,
    [switch]$Desinstalar,
    [string]$Respuestas,
    [string]$NipArchivo,
    # Por omisión, la carpeta del .exe, que el lanzador pasa en WELDEREN_CARPETA_EXE.
    [string]$Instaladores = $env:WELDEREN_CARPETA_EXE
)
$ErrorActionPreference = 'Stop'

# Un paso que cambia algo: lo dice y lo hace; con -SoloVer solo dice lo que haría.
function Paso([string]$Texto, [scriptblock]$Accion) {
    if ($SoloVer) { Write-Host "(solo ver) Haría: $Texto"; return }
    Write-Host $Texto
    & $Accion
}

# true si corre como administrador; fuera de Windows no se puede preguntar y se toma como que no.
function EsAdministrador {
    try {
        $id = [Security.Principal.WindowsIdentity]::GetCurrent()
        ([Security.Principal.WindowsPrincipal]$id).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
    }
    catch { $false }
}

# Dónde va weldeRen: ensayo en temporal, sin admin en la carpeta del usuario, con admin en Archivos de programa.
if ($ModoPrueba) {
    $destino = Join-Path ([IO.Path]::GetTempPath()) 'weldeRen-prueba'
}
elseif ($SinAdmin -or $Silencioso -or -not (EsAdministrador)) {
    $destino = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'weldeRen'
}
else {
    $destino = Join-Path $env:ProgramFiles 'weldeRen'
}

if ($Desinstalar) {
    if (-not (Test-Path -LiteralPath $destino)) {
        Write-Host "weldeRen no está instalado en $destino."
        exit 1
    }
    $respaldo = Join-Path $HOME ('weldeRen-respaldo-{0:yyyyMMdd-HHmmss}.zip' -f (Get-Date))
    Paso "Respaldo de $destino en $respaldo" { Compress-Archive -Path (Join-Path $destino '*') -DestinationPath $respaldo }
    Paso "Quitar $destino" { Remove-Item -LiteralPath $destino -Recurse -Force }
    Write-Host 'weldeRen quedó desinstalado.'
    exit 0
}

$zips = @(Get-ChildItem -LiteralPath $Instaladores -Filter *.zip -File -ErrorAction SilentlyContinue)
if ($zips.Count -eq 0) {
    Write-Host "No hay zips de weldeRen en $Instaladores. Indica la carpeta con --instaladores=CARPETA."
    exit 1
}
Write-Host "Instaladores: $($zips.Count) zip(s) en $Instaladores"

# Las respuestas (campos de un JSON) y el NIP; cada archivo se borra al leerlo.
$datos = [ordered]@{}
if ($Respuestas) {
    (Get-Content -LiteralPath $Respuestas -Raw | ConvertFrom-Json).PSObject.Properties | ForEach-Object { $datos[$_.Name] = $_.Value }
    Paso "Borrar $Respuestas" { Remove-Item -LiteralPath $Respuestas }
}
if ($NipArchivo) {
    $datos['nip'] = (Get-Content -LiteralPath $NipArchivo -Raw).Trim()
    Paso "Borrar $NipArchivo" { Remove-Item -LiteralPath $NipArchivo }
}
if (-not $datos['nip']) {
    if ($Silencioso) {
        Write-Host 'Falta el NIP: en modo silencioso va en --nip-archivo=ARCHIVO o en --respuestas=ARCHIVO.json.'
        exit 1
    }
    $datos['nip'] = Read-Host 'NIP'
}

foreach ($zip in $zips) {
    $carpeta = Join-Path $destino $zip.BaseName
    Paso "Descomprimir $($zip.Name) en $carpeta" { Expand-Archive -LiteralPath $zip.FullName -DestinationPath $carpeta -Force }
}
$json = Join-Path $destino 'weldeRen.json'
Paso "Guardar las respuestas en $json" { $datos | ConvertTo-Json | Set-Content -LiteralPath $json -Encoding UTF8 }

if ($ModoPrueba) { Write-Host "Ensayo en: $destino" }
elseif (-not $SoloVer) { Write-Host "weldeRen quedó instalado en $destino." }

param([switch]$Auto, [switch]$Salir)

# ============================================================
#  CYRIZA BOOST - Panel Optimizador (.ps1)
#  Va incrustado en CyrizaLauncher.exe, que lo ejecuta con -Auto / -Salir
#  y deja en $CyrizaExe la ruta del propio exe.
# ============================================================

# Todo error detiene el script: el lanzador lo anota en errores.log con su linea.
$ErrorActionPreference = 'Stop'

# Valor de inicio de sesion de la optimizacion automatica.
$RunKey = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'
$RunName = 'PanelOptimizador'

# Vacia la carpeta temporal del usuario; lo que esta en uso se queda.
# Devuelve cuantos elementos se fueron.
function Optimizar {
    $n = 0
    foreach ($i in Get-ChildItem -LiteralPath $env:TEMP -Force) {
        Remove-Item -LiteralPath $i.FullName -Recurse -Force -ErrorAction SilentlyContinue
        if (-not (Test-Path -LiteralPath $i.FullName)) { $n++ }
    }
    return $n
}

# -Salir: quitar la optimizacion automatica (si no esta, no es error).
if ($Salir) { Remove-ItemProperty -Path $RunKey -Name $RunName -ErrorAction SilentlyContinue }
# -Auto: optimizacion automatica, sin ventana.
if ($Auto) { Optimizar | Out-Null }
if ($Auto -or $Salir) { exit 0 }

# ---------- Panel ----------
Add-Type -AssemblyName System.Windows.Forms
$form = New-Object System.Windows.Forms.Form
$form.Text = 'CYRIZA OPTIMIZER'
$form.ClientSize = New-Object System.Drawing.Size(340, 110)
$form.StartPosition = 'CenterScreen'

$boton = New-Object System.Windows.Forms.Button
$boton.Text = 'Optimizar'
$boton.SetBounds(20, 20, 300, 35)
$boton.Add_Click({
    [System.Windows.Forms.MessageBox]::Show("Elementos eliminados: $(Optimizar)", 'CYRIZA OPTIMIZER') | Out-Null
})

$casilla = New-Object System.Windows.Forms.CheckBox
$casilla.Text = 'Optimizar automáticamente al iniciar sesión'
$casilla.SetBounds(20, 70, 300, 25)
$casilla.Checked = $null -ne (Get-ItemProperty -Path $RunKey -Name $RunName -ErrorAction SilentlyContinue)
$casilla.Add_CheckedChanged({
    if ($casilla.Checked) { Set-ItemProperty -Path $RunKey -Name $RunName -Value "`"$CyrizaExe`" -auto" }
    else { Remove-ItemProperty -Path $RunKey -Name $RunName -ErrorAction SilentlyContinue }
})

$form.Controls.AddRange(@($boton, $casilla))
[System.Windows.Forms.Application]::Run($form)

# Setup script that the launcher runs from its resource MclaSetup.bootstrap.ps1. With -Iso it prepares
# an installation from the user's Xbox 360 ISO; with -Update it brings an older installation to
# the bundle's release. It must run under Windows PowerShell 5.1, so it uses nothing newer.
param(
    [Parameter(Mandatory = $true)][string]$InstallDirectory,
    [string]$InstallerDirectory,
    [Parameter(Mandatory = $true)][string]$BundleDirectory,
    [string]$Iso,
    [string]$GraphicsSettings,
    [string]$Translate = '0',
    [switch]$Update
)
$ErrorActionPreference = 'Stop'
# The launcher decodes both streams as UTF-8.
$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::OutputEncoding = $utf8
$release = '1.0.2'
$game = [IO.Path]::Combine($InstallDirectory, 'game')
$translationMarker = [IO.Path]::Combine($game, '.mcla-ptbr.json')

function Write-Marker([string]$phase) {
    # The launcher counts a folder as installed only with this identity and phase "ready".
    $marker = '{"identity":"mcla-la-recompiled","phase":"' + $phase + '","release":"' + $release + '"}'
    [IO.File]::WriteAllText([IO.Path]::Combine($InstallDirectory, '.mcla-br-install.json'), $marker, $utf8)
}

function Copy-Tree([string]$from, [string]$to, [string]$backup) {
    # Copies every file under $from to the same place under $to. With $backup, a file about to be
    # replaced is first copied to the same place under $backup.
    if (-not (Test-Path -LiteralPath $from)) { return }
    $root = (Get-Item -LiteralPath $from).FullName.TrimEnd('\', '/')
    foreach ($file in Get-ChildItem -LiteralPath $root -Recurse -File -Force) {
        $relative = $file.FullName.Substring($root.Length + 1)
        $target = [IO.Path]::Combine($to, $relative)
        if ($backup -and [IO.File]::Exists($target)) {
            $saved = [IO.Path]::Combine($backup, $relative)
            [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($saved))
            [IO.File]::Copy($target, $saved, $true)
        }
        [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($target))
        [IO.File]::Copy($file.FullName, $target, $true)
    }
}

function Copy-Range($image, [long]$offset, [long]$length, $output) {
    $image.Position = $offset
    $buffer = New-Object byte[] 1048576
    while ($length -gt 0) {
        $read = $image.Read($buffer, 0, [int][Math]::Min($length, $buffer.Length))
        if ($read -le 0) { throw 'A ISO terminou antes do esperado. Verifique se o arquivo está completo.' }
        $output.Write($buffer, 0, $read)
        $length -= $read
    }
}

function Read-Block($image, [long]$offset, [long]$length) {
    $block = New-Object System.IO.MemoryStream
    Copy-Range $image $offset $length $block
    return ,$block.ToArray()
}

function Expand-Directory($image, [long]$partition, [long]$sector, [long]$size, [string]$destination) {
    # A directory is a binary tree of entries; left and right count 4-byte units from the start
    # of its table, and 0 means no child.
    [void][IO.Directory]::CreateDirectory($destination)
    if ($size -eq 0) { return }
    $table = Read-Block $image ($partition + $sector * 2048) $size
    $pending = New-Object System.Collections.Generic.Stack[long]
    $pending.Push(0)
    while ($pending.Count -gt 0) {
        $at = $pending.Pop()
        if ($at + 14 -gt $size -or $at + 14 + $table[$at + 13] -gt $size) { throw 'A tabela de arquivos da ISO está danificada.' }
        $left = [BitConverter]::ToUInt16($table, $at)
        $right = [BitConverter]::ToUInt16($table, $at + 2)
        $start = [BitConverter]::ToUInt32($table, $at + 4)
        $length = [BitConverter]::ToUInt32($table, $at + 8)
        $name = [Text.Encoding]::ASCII.GetString($table, $at + 14, $table[$at + 13])
        # A name that is empty, a dot path or holds a separator could write outside the game folder.
        if ($name -eq '' -or $name -eq '.' -or $name -eq '..' -or $name.IndexOfAny([char[]]'\/:') -ge 0) { throw "Nome inválido na ISO: $name" }
        if ($left -ne 0) { $pending.Push(4 * [long]$left) }
        if ($right -ne 0) { $pending.Push(4 * [long]$right) }
        $path = [IO.Path]::Combine($destination, $name)
        if ($table[$at + 12] -band 0x10) { Expand-Directory $image $partition $start $length $path }
        else {
            $output = [IO.File]::Create($path)
            try { Copy-Range $image ($partition + [long]$start * 2048) $length $output } finally { $output.Dispose() }
        }
    }
}

function Expand-Iso([string]$path, [string]$destination) {
    $image = [IO.File]::OpenRead($path)
    try {
        # The game partition starts at byte 0 in a rebuilt image, else where XGD3, XGD2 or XGD1
        # puts it; its volume descriptor lies 0x10000 bytes in.
        foreach ($partition in @(0, 0x2080000, 0xFD90000, 0x18300000)) {
            if ($image.Length -lt $partition + 0x10000 + 28) { continue }
            $volume = Read-Block $image ($partition + 0x10000) 28
            if ([Text.Encoding]::ASCII.GetString($volume, 0, 20) -ne 'MICROSOFT*XBOX*MEDIA') { continue }
            Expand-Directory $image $partition ([BitConverter]::ToUInt32($volume, 20)) ([BitConverter]::ToUInt32($volume, 24)) $destination
            return
        }
        throw 'O arquivo escolhido não é uma ISO de Xbox 360 (XDVDFS). Use uma cópia completa do disco.'
    } finally { $image.Dispose() }
}

try {
    $runtime = [IO.Path]::Combine($BundleDirectory, 'runtime')
    $translation = [IO.Path]::Combine($BundleDirectory, 'ptbr')
    if ($Update) {
        $backup = [IO.Path]::Combine([IO.Path]::Combine($InstallDirectory, 'backups'), (Get-Date -Format 'yyyyMMdd-HHmmss'))
        Write-Output "[ETAPA 1/3] Guardando uma cópia dos saves em $backup"
        Copy-Tree ([IO.Path]::Combine($InstallDirectory, 'userdata')) ([IO.Path]::Combine($backup, 'userdata')) $null
        Write-Output '[ETAPA 2/3] Atualizando os arquivos do jogo'
        Copy-Tree $runtime $InstallDirectory $backup
        if ([IO.File]::Exists($translationMarker)) {
            Write-Output '[ETAPA 3/3] Aplicando as traduções novas'
            Copy-Tree $translation $game ([IO.Path]::Combine($backup, 'game'))
        } else { Write-Output '[ETAPA 3/3] Jogo sem tradução; nada a traduzir' }
        Write-Marker 'ready'
        Write-Output "Atualizado para a v$release. O mcla.toml e os saves não foram alterados."
        exit 0
    }
    Write-Output '[ETAPA 1/5] Preparando a pasta do jogo'
    [void][IO.Directory]::CreateDirectory($InstallDirectory)
    # Until the last step the marker is not "ready", so a run that stops half way leaves no
    # installation that the launcher accepts.
    Write-Marker 'preparing'
    Write-Output '[ETAPA 2/5] Extraindo os arquivos do jogo da sua ISO'
    Expand-Iso $Iso $game
    Write-Output '[ETAPA 3/5] Copiando o runtime do jogo'
    Copy-Tree $runtime $InstallDirectory $null
    if ($Translate -eq '1') {
        Write-Output '[ETAPA 4/5] Aplicando a tradução para o português do Brasil'
        Copy-Tree $translation $game $null
        [IO.File]::WriteAllText($translationMarker, '{"language":"pt-BR","release":"' + $release + '"}', $utf8)
    } else {
        # The ISO's files have just replaced any translated ones.
        Write-Output '[ETAPA 4/5] Mantendo os textos originais do jogo'
        if ([IO.File]::Exists($translationMarker)) { [IO.File]::Delete($translationMarker) }
    }
    Write-Output '[ETAPA 5/5] Gravando as configurações escolhidas'
    [IO.File]::WriteAllBytes([IO.Path]::Combine($InstallDirectory, 'mcla.toml'), [Convert]::FromBase64String($GraphicsSettings))
    Write-Marker 'ready'
    Write-Output 'Preparação concluída.'
    exit 0
} catch {
    [Console]::Error.WriteLine('ERRO: ' + $_.Exception.Message)
    exit 1
}

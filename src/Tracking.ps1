# The to-do store. The host puts this text in place of App.ps1's dot-source line, so its variables
# live in App.ps1's script scope.

# The file sits beside host.log, outside the per-version folder, so to-dos survive an upgrade.
# Nested Join-Path keeps the path right on every platform.
$script:TodoPath = Join-Path (Join-Path ([Environment]::GetFolderPath('ApplicationData')) 'DaiBan') 'todos.json'
$script:Todos = [System.Collections.Generic.List[object]]::new()

function Import-Todo {
    $script:Todos.Clear()
    if (Test-Path -LiteralPath $script:TodoPath) {
        foreach ($item in @(Get-Content -LiteralPath $script:TodoPath -Raw -Encoding utf8 | ConvertFrom-Json)) {
            $script:Todos.Add($item)
        }
    }
}

function Save-Todo {
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $script:TodoPath) | Out-Null
    # -InputObject keeps a list of one item an array in the file.
    ConvertTo-Json -InputObject @($script:Todos) | Set-Content -LiteralPath $script:TodoPath -Encoding utf8
}

function Add-TodoItem([string]$Text) {
    $Text = $Text.Trim()
    if ($Text) {
        $script:Todos.Add([pscustomobject]@{ Text = $Text; Done = $false })
        Save-Todo
    }
}

# An index of -1 is the list's SelectedIndex when nothing is selected.
function Switch-TodoItem([int]$Index) {
    if ($Index -ge 0) {
        $script:Todos[$Index].Done = -not $script:Todos[$Index].Done
        Save-Todo
    }
}

function Remove-TodoItem([int]$Index) {
    if ($Index -ge 0) {
        $script:Todos.RemoveAt($Index)
        Save-Todo
    }
}

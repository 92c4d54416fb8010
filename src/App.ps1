# The main script. The host runs it in an STA runspace, with DAIBAN_APP_ROOT set to the folder it
# extracted ui.xaml, the themes and the icon to.
$ErrorActionPreference = 'Stop'
$script:AppRoot = $env:DAIBAN_APP_ROOT
. (Join-Path $script:AppRoot 'Tracking.ps1')

Import-Todo
Add-Type -AssemblyName PresentationFramework

function Read-Xaml([string]$Path) {
    [System.Windows.Markup.XamlReader]::Parse([System.IO.File]::ReadAllText((Join-Path $script:AppRoot $Path)))
}

$window = Read-Xaml 'ui.xaml'
# Windows keeps its app theme here, 0 meaning dark; without the value the window stays light.
$theme = 'light'
$personalize = Get-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize' -ErrorAction SilentlyContinue
if ($personalize -and $personalize.AppsUseLightTheme -eq 0) {
    $theme = 'dark'
}
$window.Resources = Read-Xaml (Join-Path 'themes' "$theme.xaml")
$window.Icon = [System.Windows.Media.Imaging.BitmapFrame]::Create([Uri](Join-Path $script:AppRoot 'app.ico'))

$newItemBox = $window.FindName('NewItemBox')
$itemList = $window.FindName('ItemList')

# The list is refilled after every change, so its SelectedIndex is the item's index in the store.
function Update-ItemList {
    $itemList.Items.Clear()
    foreach ($item in $script:Todos) {
        $mark = if ($item.Done) { '☑' } else { '☐' }
        [void]$itemList.Items.Add("$mark $($item.Text)")
    }
}

$window.FindName('AddButton').Add_Click({
    Add-TodoItem $newItemBox.Text
    $newItemBox.Clear()
    Update-ItemList
})
$window.FindName('DoneButton').Add_Click({
    Switch-TodoItem $itemList.SelectedIndex
    Update-ItemList
})
$window.FindName('DeleteButton').Add_Click({
    Remove-TodoItem $itemList.SelectedIndex
    Update-ItemList
})

Update-ItemList
[void]$window.ShowDialog()

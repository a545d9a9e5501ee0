# Shared by the Windows-program stand-ins in this folder: each keeps its small state (what it has
# installed, scheduled, repaired...) in $WINSTUB_STATE, by default ~/.winstate (HOME is a scratch
# folder in runs and tests).
STATE="${WINSTUB_STATE:-$HOME/.winstate}"
mkdir -p "$STATE"
# Writes a Mono registry key of the current user (~/.mono/registry) with string values: reg_set KEY NAME VALUE...
reg_set() {
    local dir="$HOME/.mono/registry/CurrentUser/$(echo "$1" | tr '\\' '/' | tr 'A-Z' 'a-z')"; shift
    mkdir -p "$dir"
    { echo "<values>"; while [ $# -ge 2 ]; do printf '<value name="%s"\ntype="string">%s</value>\n' "$1" "$2"; shift 2; done; echo "</values>"; } > "$dir/values.xml"
}

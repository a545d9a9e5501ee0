# Shared by the Windows-program stand-ins in this folder: each keeps its small state (what it has
# installed, scheduled, repaired...) in $WINSTUB_STATE, by default ~/.winstate (HOME is a scratch
# folder in runs and tests).
STATE="${WINSTUB_STATE:-$HOME/.winstate}"
mkdir -p "$STATE"
# Writes a Mono registry key of the current user (~/.mono/registry) with string values: reg_set KEY NAME VALUE...
# REG_STORE=<dir> REG_TYPE=int reg_set ... writes another store (the machine's: $MONO_REGISTRY_PATH/LocalMachine)
# with DWORD values.
reg_set() {
    local dir="${REG_STORE:-$HOME/.mono/registry/CurrentUser}/$(echo "$1" | tr '\\' '/' | tr 'A-Z' 'a-z')"; shift
    mkdir -p "$dir"
    { echo "<values>"; while [ $# -ge 2 ]; do printf '<value name="%s"\ntype="%s">%s</value>\n' "$1" "${REG_TYPE:-string}" "$2"; shift 2; done; echo "</values>"; } > "$dir/values.xml"
}

// Loaded by KWinCursorPositionProvider, which replaces %SERVICE% with its own bus name.
// Reports the pointer and the frame it is measured in, as whole numbers.
function reportCursor() {
    var cursor = workspace.cursorPos;
    var geometry = workspace.virtualScreenGeometry;
    callDBus("%SERVICE%", "/org/catomania/CursorTracker", "org.catomania.CursorTracker", "SetPosition",
        Math.round(cursor.x), Math.round(cursor.y),
        Math.round(geometry.x), Math.round(geometry.y),
        Math.round(geometry.width), Math.round(geometry.height));
}

workspace.cursorPosChanged.connect(reportCursor);
reportCursor();

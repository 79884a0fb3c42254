// Installed by GnomeShellCursorPositionProvider, which polls GetPosition on the session bus.
const { Gio } = imports.gi;

const BUS_NAME = 'org.catomania.CursorTracker';
const OBJECT_PATH = '/org/catomania/CursorTracker';
const INTERFACE_XML = `
<node>
  <interface name="org.catomania.CursorTracker">
    <method name="GetPosition">
      <arg type="i" direction="out" name="x"/>
      <arg type="i" direction="out" name="y"/>
      <arg type="i" direction="out" name="width"/>
      <arg type="i" direction="out" name="height"/>
    </method>
  </interface>
</node>`;

class CursorTracker {
    enable() {
        this._exported = Gio.DBusExportedObject.wrapJSObject(INTERFACE_XML, this);
        this._exported.export(Gio.DBus.session, OBJECT_PATH);
        this._nameId = Gio.bus_own_name_on_connection(
            Gio.DBus.session, BUS_NAME, Gio.BusNameOwnerFlags.NONE, null, null);
    }

    disable() {
        this._exported.unexport();
        this._exported = null;
        Gio.bus_unown_name(this._nameId);
        this._nameId = 0;
    }

    GetPosition() {
        const [x, y] = global.get_pointer();
        return [x, y, global.screen_width, global.screen_height];
    }
}

function init() {
    return new CursorTracker();
}

// Stand-in for the hardware: the firmware loaders of the simulated serial devices, answering the
// dialogues of Obvavia.Update's UpdateSTM32 and UpdateAccCan (nothing here describes the real loaders beyond
// what that code implies). The pty carries no baud rate, so BAUD requests are only acknowledged.
//
// - STM32 loader (Motion 2, Heater 2: PROG; PatchPad Evo: PROG in its loader, TYPE 52): VER -> 0,
//   BAUD n -> 0, ERASE -> 0, each hex record -> 0 (E-PG before an erase, E-VFY for a bad record);
//   the end record is not answered: with records written since the erase the device runs the new
//   firmware, reporting the VER of its own table (the version the placeholder images stand for).
// - ACC CAN loader behind a Motion 2 (PPLPROG -> A): LVER -> loader version, ERASE -> A, each hex
//   record -> A, EXIT/RESET -> A, RS485 0 -> A and back to the Motion 2; PPLVER then reports the
//   table's own version.
// - PatchPad Evo: PROG in its firmware (TYPE 51) -> A, then it is its loader (TYPE 52, USB id
//   3592:83F2 in the fake sysfs when UsbDevicePath is set), answering W8KE, OBVAVIA, TYPE, VER (its
//   loader version) and PROG; after the load it is TYPE 51 again (3592:03F2).
using System.Globalization;

namespace LinLab.SerialDevices;

public abstract partial class SimDevice
{
    /// <summary>The table's own values: what the firmware of the placeholder images reports.</summary>
    Dictionary<string, string> _Shipped = new();
    /// <summary>The loader answering the port, or null while the firmware runs.</summary>
    Loader? _Loader;

    /// <summary>The stand-in's USB device folder in the fake sysfs (run-with-devices.sh), or null.</summary>
    public string? UsbDevicePath { get; set; }

    void RememberShipped() => _Shipped = new(_Settings);

    /// <summary>The commands that start a loader (after the device's own commands are set).</summary>
    void AddLoaderCommands()
    {
        if (Kind == "ppe")
        {
            Commands["PROG"] = _ => { SetPatchPadEvoLoader(true); return Ack; };
            if (Get("TYPE") == "52") SetPatchPadEvoLoader(true);
            return;
        }
        Commands["PROG"] = _ => { _Loader = new Loader(this, Loader.Mode.Stm32); return Ack; };
        if (Kind == "m2")
        {
            Commands["PPLPROG"] = _ => { _Loader = new Loader(this, Loader.Mode.AccCan); return Ack; };
            Commands["BAUD 38"] = _ => Ack;
            Commands["RS485 0"] = _ => Ack;
        }
    }

    void SetPatchPadEvoLoader(bool loader)
    {
        _Loader = loader ? new Loader(this, Loader.Mode.PatchPadEvoBoot) : null;
        _Settings["TYPE"] = loader ? "52" : "51";
        if (UsbDevicePath != null && File.Exists(Path.Combine(UsbDevicePath, "idProduct")))
            File.WriteAllText(Path.Combine(UsbDevicePath, "idProduct"), loader ? "83f2\n" : "03f2\n");
    }

    sealed class Loader
    {
        public enum Mode { Stm32, AccCan, PatchPadEvoBoot }

        readonly SimDevice _Device;
        Mode _Mode;
        readonly Dictionary<uint, byte> _Flash = new();
        bool _Erased;
        uint _Upper;

        public Loader(SimDevice device, Mode mode) { _Device = device; _Mode = mode; }

        string Ok => _Mode == Mode.AccCan ? Ack : "0";

        public string? Handle(string line)
        {
            if (line.StartsWith(':')) return Record(line);
            switch (_Mode, line)
            {
                case (Mode.PatchPadEvoBoot, "W8KE"): return "E";
                case (Mode.PatchPadEvoBoot, "OBVAVIA"): return "Y519";
                case (Mode.PatchPadEvoBoot, "TYPE"): return "52";
                case (Mode.PatchPadEvoBoot, "VER"): return _Device._Settings["LOADVER"];
                case (Mode.PatchPadEvoBoot, "PROG"): _Mode = Mode.Stm32; return "0";
                case (Mode.Stm32, "VER"): return "0";
                case (Mode.Stm32, _) when line.StartsWith("BAUD "): return "0";
                case (Mode.Stm32 or Mode.AccCan, "ERASE"): _Flash.Clear(); _Erased = true; return Ok;
                case (Mode.AccCan, "LVER"): return "1 0 4";
                case (Mode.AccCan, "EXIT" or "RESET"): return Ack;
                case (Mode.AccCan, "RS485 0"): _Device._Loader = null; return Ack;
                default: return "E";
            }
        }

        /// <summary>One Intel HEX record: extended linear address, data, or the end of the image.</summary>
        string? Record(string line)
        {
            if (_Mode == Mode.PatchPadEvoBoot) return "E";
            byte[] b;
            try { b = Convert.FromHexString(line.AsSpan(1)); }
            catch (FormatException) { return "E-VFY"; }
            if (b.Length < 5 || b.Length != b[0] + 5 || b.Aggregate(0, (s, x) => s + x) % 256 != 0) return "E-VFY";
            uint address = (uint)(b[1] << 8 | b[2]);
            switch (b[3])
            {
                case 0:
                    if (!_Erased) return "E-PG";
                    for (int i = 0; i < b[0]; i++) _Flash[(_Upper << 16) + address + (uint)i] = b[4 + i];
                    return Ok;
                case 1:
                    if (_Erased && _Flash.Count > 0) Boot();
                    return _Mode == Mode.AccCan ? Ack : null;
                case 4: _Upper = (uint)(b[4] << 8 | b[5]); return Ok;
                default: return Ok;
            }
        }

        /// <summary>The new image is in: the device (or its ACC CAN board) runs it.</summary>
        void Boot()
        {
            var d = _Device;
            if (_Mode == Mode.AccCan)
            {
                d._Settings["PPLVER"] = d._Shipped["PPLVER"];
                return; // the Motion 2 stays the link to the ACC CAN board until RS485 0
            }
            d._Settings["VER"] = d._Shipped["VER"];
            if (d.Kind == "ppe") d.SetPatchPadEvoLoader(false);
            else d._Loader = null;
        }
    }
}

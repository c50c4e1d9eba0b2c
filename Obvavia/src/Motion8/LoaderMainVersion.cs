/*
 * Holds two System.Version values, Loader and Main, and a hardware revision byte. The two-argument
 * constructor sets the revision to 0, and all three properties stay settable.
 */
using System;

namespace Obvavia.Motion8 {
    public class LoaderMainVersion {
        public Version Loader { get; set; }
        public Version Main { get; set; }

        public byte HardwareRevision { get; set; }

        public LoaderMainVersion(Version loader, Version main) {
            Loader = loader;
            Main = main;
            HardwareRevision = 0;
        }

        public LoaderMainVersion(Version loader, Version main, byte hardwareRevision) {
            Loader = loader;
            Main = main;
            HardwareRevision = hardwareRevision;
        }
    }
}

/*
 * A device published by a driver: its identity, availability and console hooks.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECBaseDevice
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public bool isAvailable { get; set; }
        public virtual bool isReadOnly { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }
}

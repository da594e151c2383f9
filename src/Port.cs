/*
 * Holds one port entry of the project file (serial settings, TCP endpoint, offline flag and source
 * element) and offers a lookup over Program.ports.
 */
using System;
using System.IO.Ports;
using System.Xml;

namespace Configurator
{
    public class Port : IPort
    {
        public string portname;
        public int baud;
        public Parity parity;
        public int databits;
        public StopBits stopbits;
        public bool isOffline = false;
        public string tcpHost;
        public int tcpPort;

        public XmlElement xml;

        /// <summary>
        /// Searches Program.ports case-insensitively by port name and returns the first match, or
        /// null when none matches.
        /// </summary>
        public static Port getPort(string name)
        {
            for (int i = 0; i < Program.ports.Count; i++)
                if (String.Compare(Program.ports[i].portname, name, ignoreCase: true) == 0)
                {
                    return Program.ports[i];
                }
            return null;
        }
    }
}

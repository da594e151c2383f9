using System.IO.Ports;
using System.Xml;
using System;
using System.Collections.Generic;

namespace Configurator
{
    static class Program
    {
        public static string projectFileName;
        public static XmlDocument project;

        /// <summary>
        /// Linear, case-insensitive search. If names repeat, the first entry wins.
        /// </summary>
        public static Port getPort(string name)
        {
            for (int i = 0; i < ports.Count; i++)
                if (String.Compare(ports[i].portname, name, ignoreCase: true) == 0)
                {
                    return ports[i];
                }
            return null;
        }

        /// <summary>
        /// Shared static list with no locking.
        /// </summary>
        public static List<Port> ports = new List<Port>();
    }
}

/*
 * Describes a component by id, runtime type and lists of input and output ports, and renders them
 * as a labelled multi-line text block. ToString reads ComponentType.Name, so ComponentType must be
 * set before it is called.
 */
using Norvilin.Robobase.ComponentException;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norvilin.Robobase.Component
{
    public class ComponentInfo
    {
        public string Id;
        public Type ComponentType;
        public List<PortInfo> InputPorts = new List<PortInfo>();
        public List<PortInfo> OutputPorts = new List<PortInfo>();

        public override string ToString()
        {
            var msg = "\nComponent=>\n";
            msg += ("Id".PadRight(11) + ":" + Id + "\n");
            msg += ("Type".PadRight(11) + ":" + ComponentType.Name + "\n");
            var inputStr = "InputPorts :\n";
            // Each port line is indented by the header length, 13 spaces. An empty list leaves
            // only the header and a blank line.
            msg += (inputStr + string.Join("\n", InputPorts.Select(p => $"{new string(' ', inputStr.Length)}{p}").ToArray())) + "\n";
            var outputStr = "OutputPorts:\n";
            msg += (outputStr + string.Join("\n", OutputPorts.Select(p => $"{new string(' ', outputStr.Length)}{p}").ToArray())) + "\n";
            return msg;
        }
    }
}

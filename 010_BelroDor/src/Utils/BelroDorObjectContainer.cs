/*
 * A BoDi object container that carries a name, shown in the debugger display, and can chain to a
 * base container.
 */
using System.Diagnostics;
using BoDi;

namespace BelroDor.Utils;

[DebuggerDisplay("Container '{Name}'")]
public class BelroDorObjectContainer: ObjectContainer
{
    public string Name { get; }

    public BelroDorObjectContainer(string name, IObjectContainer baseContainer = null) : base(baseContainer)
    {
        Name = name;
    }
}

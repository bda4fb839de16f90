/*
 * dlopen mode bits, combinable with OR; BindingMask covers Lazy and Now, and DeepBinding aliases
 * DeepBind.
 */
using System;

namespace Jalvara.Runtime
{
    [Flags]
    public enum RtldFlag
    {
        Local = 0,
        Now = 0x002,
        Lazy = 0x001,
        BindingMask = 0x003,
        NoLoad = 0x0004,
        DeepBind = 0x0008,
        NoDelete = 0x00001000,
        Global = 0x0100,

        DeepBinding = DeepBind,
    }
}

/*
 * Abstracts the building of Windows device and smart-card control codes behind a replaceable
 * interface.
 */
using System;

namespace ChipEncoding.NativeCalls
{
    public interface IWinIOCtl
    {
        UInt32 CTL_CODE(UInt32 deviceType, UInt32 function, UInt32 method, UInt32 access);
        UInt32 SCARD_CTL_CODE(UInt32 code);
    }
}

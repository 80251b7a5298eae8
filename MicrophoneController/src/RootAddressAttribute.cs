/*
 * Holds a root address string for a class, as the SSC message classes declare it.
 */
using System;

namespace MicrophoneController
{
    public class RootAddressAttribute : Attribute
    {
        public string RootAddress { get; }
        public RootAddressAttribute(string rootAddress) => RootAddress = rootAddress;
    }
}

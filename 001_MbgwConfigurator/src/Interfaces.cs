/*
 * Declares contracts: a disposable byte channel, a disposable request transport that returns
 * response text, and four link-probe states.
 */
using System;

namespace MbgwConfigurator
{
    public interface IChannel : IDisposable
    {
        void Write(byte[] bytes);
        int  ReadByte();
        void Discard();
    }

    internal enum LinkProbe { Alive, Busy, Restarting, Lost }

    public interface IDeviceTransport : IDisposable
    {
        string Request(string method, string path, string body);
        void Reboot();
    }
}

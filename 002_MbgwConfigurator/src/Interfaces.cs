/*
 * Both interfaces extend IDisposable, so whoever creates a channel or transport implementation
 * must dispose it when finished.
 */
using System;

namespace MbgwConfigurator
{
    public interface IChannel : IDisposable
    {
        void Write(byte[] bytes);
        int ReadByte();
        void Discard();
    }

    public interface IDeviceTransport : IDisposable
    {
        string Request(string method, string path, string body);
        void Reboot();
    }

    internal enum LinkProbe { Alive, Busy, Restarting, Lost }
}

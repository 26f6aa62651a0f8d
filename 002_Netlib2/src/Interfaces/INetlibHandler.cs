/*
 * Registered per type through AddHandler; receives each incoming object with its source endpoint.
 */
using System;

namespace Netlib2.Interfaces
{
    public interface INetlibHandler
    {
        void OnIncome(NetlibClient sender, String sourceEndPoint, Object value);
    }
}

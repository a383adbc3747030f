// Stand-in for Hprose.RPC's Client, which NuGet does not serve here: calls a method of a Service
// at a tcp4://host:port address and returns its answer, throwing on an error answer.
using System;
using System.Net.Sockets;

namespace Hprose.RPC
{
    public class Client
    {
        private readonly Uri _uri;
        private readonly object _lock = new object();
        private TcpClient _connection;

        public Client(string uri)
        {
            _uri = new Uri(uri);
        }

        public T Invoke<T>(string name, params object[] args)
        {
            lock (_lock)
            {
                if (_connection == null || !_connection.Connected)
                {
                    _connection = new TcpClient(_uri.Host, _uri.Port);
                }
                var stream = _connection.GetStream();
                Wire.Write(stream, new object[] { name, args });
                var answer = (object[])Wire.Read(stream);
                if (!(bool)answer[0])
                {
                    throw new Exception((string)answer[1]);
                }
                return (T)answer[1];
            }
        }
    }
}

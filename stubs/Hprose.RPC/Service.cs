// Stand-in for Hprose.RPC's Service, which NuGet does not serve here: serves the methods added to it
// on a started TcpListener. Each request on a connection names a method and carries its arguments;
// the answer holds the method's result or its error.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;

namespace Hprose.RPC
{
    public class Service
    {
        private readonly ConcurrentDictionary<string, (MethodInfo, object)> _methods = new ConcurrentDictionary<string, (MethodInfo, object)>();

        public Service AddMethod(string name, object target)
        {
            _methods[name] = (target.GetType().GetMethod(name), target);
            return this;
        }

        public Service Bind(TcpListener listener)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return; // the listener was stopped
                    }
                    _ = Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
                }
            });
            return this;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                while (true)
                {
                    object[] request;
                    try
                    {
                        request = (object[])Wire.Read(stream);
                    }
                    catch (Exception)
                    {
                        return; // the caller closed the connection
                    }
                    object[] answer;
                    try
                    {
                        answer = new[] { true, Invoke((string)request[0], (object[])request[1]) };
                    }
                    catch (Exception e)
                    {
                        answer = new object[] { false, (e is TargetInvocationException ? e.InnerException : e).Message };
                    }
                    // Answers are written with Wire in BinaryFormatter form, unlike Hprose.RPC,
                    // whose real Service encodes requests and answers in its own Hprose
                    // serialization format.
                    Wire.Write(stream, answer);
                }
            }
        }

        private object Invoke(string name, object[] args)
        {
            if (!_methods.TryGetValue(name, out var method))
            {
                throw new MissingMethodException("No method named " + name);
            }
            var parameters = method.Item1.GetParameters();
            var converted = args.Select((arg, i) => arg is IConvertible && i < parameters.Length && !parameters[i].ParameterType.IsInstanceOfType(arg)
                ? Convert.ChangeType(arg, parameters[i].ParameterType) : arg).ToArray();
            return method.Item1.Invoke(method.Item2, converted);
        }
    }
}

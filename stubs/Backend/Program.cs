// Stand-in for the backend API and patch storage: console wrapper around BackendServer.
// Usage: Backend [-port N] [-class CODE=HOST:PORT]... [-folder DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Backend
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var _port = 0;
            var _folder = Directory.GetCurrentDirectory();
            var _classes = new Dictionary<string, (string host, int port)>();
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    var _value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
                    switch (args[i])
                    {
                        case "-port":
                            _port = int.Parse(_value);
                            break;
                        case "-folder":
                            _folder = _value;
                            break;
                        case "-class":
                            var _parts = _value.Split('=', 2);
                            var _hostPort = _parts.Length == 2 ? _parts[1].Split(':') : Array.Empty<string>();
                            if (_hostPort.Length != 2)
                                throw new ArgumentException($"-class wants CODE=HOST:PORT, got {_value}");
                            _classes[_parts[0]] = (_hostPort[0], int.Parse(_hostPort[1]));
                            break;
                        default:
                            throw new ArgumentException($"unknown option {args[i]}");
                    }
                    i++;
                }
            }
            catch (Exception _ex) when (_ex is ArgumentException or FormatException)
            {
                Console.Error.WriteLine(_ex.Message);
                Console.Error.WriteLine("usage: Backend [-port N] [-class CODE=HOST:PORT]... [-folder DIR]");
                return 2;
            }

            using var _server = new BackendServer(_port, _classes, _folder);
            _server.Start();
            Console.WriteLine($"backend listening on {_server.BaseAddress} serving {Path.GetFullPath(_folder)}");
            foreach (var _class in _classes)
                Console.WriteLine($"class {_class.Key} -> {_class.Value.host}:{_class.Value.port}");

            using var _stop = new ManualResetEventSlim();
            using var _int = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; _stop.Set(); });
            using var _term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; _stop.Set(); });
            _stop.Wait();
            return 0;
        }
    }
}

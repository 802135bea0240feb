// Stand-in for the LiveKit media server: console wrapper around MediaServer. Serves until Ctrl+C / SIGTERM;
// standard input, while there is one, drives the simulated headsets:
//   join ID NAME DEVICE [ROOM]   a headset joins (DEVICE is its deviceModel attribute: quest, windows, ...);
//                                ROOM defaults to -room, else to the room a viewer joined last
//   leave ID                     it leaves
//   video ID WxH ROT             it publishes a video track of W x H pixels, rotation 0/90/180/270 (again: republish)
//   unvideo ID                   it unpublishes its video track
//   audio ID / unaudio ID        it publishes / unpublishes an audio track
// Usage: LiveKitServer -key API_KEY -secret API_SECRET [-port N] [-room NAME]
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LiveKitServer
{
    internal static class Program
    {
        private const string USAGE = "usage: LiveKitServer -key API_KEY -secret API_SECRET [-port N] [-room NAME]";

        private static int Main(string[] args)
        {
            var _port = 0;
            string _key = null, _secret = null, _room = null;
            try
            {
                for (var i = 0; i < args.Length; i += 2)
                {
                    var _value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
                    switch (args[i])
                    {
                        case "-port": _port = int.Parse(_value); break;
                        case "-key": _key = _value; break;
                        case "-secret": _secret = _value; break;
                        case "-room": _room = _value; break;
                        default: throw new ArgumentException($"unknown option {args[i]}");
                    }
                }
                if (_key is null || _secret is null)
                    throw new ArgumentException("-key and -secret are needed");
            }
            catch (Exception _ex) when (_ex is ArgumentException or FormatException)
            {
                Console.Error.WriteLine(_ex.Message);
                Console.Error.WriteLine(USAGE);
                return 2;
            }

            using var _server = new MediaServer(_port, _key, _secret) { DefaultRoom = _room };
            _server.Start();
            Console.WriteLine($"media server listening on ws://127.0.0.1:{_server.Port}");

            var _input = new Thread(() =>
            {
                string _line;
                while ((_line = Console.ReadLine()) is not null)
                    Execute(_server, _line);
            }) { IsBackground = true };
            _input.Start();

            using var _stop = new ManualResetEventSlim();
            using var _int = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; _stop.Set(); });
            using var _term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; _stop.Set(); });
            _stop.Wait();
            return 0;
        }

        private static void Execute(MediaServer server, string line)
        {
            var _words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (_words.Length == 0)
                return;
            try
            {
                switch (_words[0], _words.Length)
                {
                    case ("join", 4): server.Join(_words[1], _words[2], _words[3]); break;
                    case ("join", 5): server.Join(_words[1], _words[2], _words[3], _words[4]); break;
                    case ("leave", 2): server.Leave(_words[1]); break;
                    case ("video", 4):
                        var _size = _words[2].Split('x');
                        if (_size.Length != 2)
                            throw new FormatException("the size is WIDTHxHEIGHT");
                        server.Video(_words[1], int.Parse(_size[0]), int.Parse(_size[1]), int.Parse(_words[3]));
                        break;
                    case ("unvideo", 2): server.Unvideo(_words[1]); break;
                    case ("audio", 2): server.Audio(_words[1]); break;
                    case ("unaudio", 2): server.Unaudio(_words[1]); break;
                    default:
                        Console.WriteLine("commands: join ID NAME DEVICE [ROOM] | leave ID | video ID WxH ROT | unvideo ID | audio ID | unaudio ID");
                        break;
                }
            }
            catch (Exception _ex) when (_ex is InvalidOperationException or ArgumentException or FormatException or OverflowException)
            {
                Console.WriteLine($"error: {_ex.Message}");
            }
        }
    }
}

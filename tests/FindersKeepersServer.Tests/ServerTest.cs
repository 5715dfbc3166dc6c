/*
 * Runs the server's Game in-process: the constructor moves to the built executable's folder, swaps
 * the console's input for TypedKeys and its output for a StringWriter, initialises the game and
 * plays three frames. Tests then type key lines, step frames with one Update and Render each, read
 * game state directly or by reflection, read the newest game log and send Wiimote packets to UDP
 * port 5100. TypedKeys makes each Type wait for the keyboard's reader thread, so the line is
 * queued before the next frame runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Garmelia.FinderKeeperServer.GameObject;
using IrrlichtNETCP;
using Xunit;

namespace Garmelia.FinderKeeperServer.Tests
{
    // standard input as the keyboard reads it: Type returns once the keyboard has taken the line
    class TypedKeys : TextReader
    {
        private BlockingCollection<string> lines = new BlockingCollection<string>();
        private int linesAsked;
        private int linesTyped;

        public override string ReadLine()
        {
            lock (this)
            {
                linesAsked++;
                Monitor.PulseAll(this);
            }
            string line;
            // Blocks for the next line; once Dispose has completed the collection and it is empty,
            // ReadLine returns null, which ends a reader loop.
            return lines.TryTake(out line, Timeout.Infinite) ? line : null;
        }

        public void Type(string line)
        {
            lock (this)
            {
                lines.Add(line);
                linesTyped++;
                // The reader queues each line before asking again, so more asks than typed lines
                // means this line was taken: after one Type, the wait ends at the second ReadLine.
                while (linesAsked <= linesTyped)
                {
                    Assert.True(Monitor.Wait(this, 10000), "the keyboard reads no more lines");
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            lines.CompleteAdding();
        }
    }

    public abstract class ServerTest : IDisposable
    {
        internal Game game = new Game();
        internal TypedKeys keys = new TypedKeys();
        internal StringWriter screen = new StringWriter();
        private TextWriter console = Console.Out;

        // starts the server from the exe's folder, as a user does, and plays into the first round
        protected ServerTest()
        {
            // Relative paths such as the log folder then resolve as they do for the executable.
            string exeFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48");
            Directory.SetCurrentDirectory(exeFolder);
            Console.SetIn(keys);
            Console.SetOut(screen);
            Assert.Equal(0, game.Init());
            Frames(3);
        }

        public void Dispose()
        {
            // A test that already called Deinit has left IrrlichtDevice null, so Deinit is not
            // called twice.
            if (Game.IrrlichtDevice != null)
            {
                game.Deinit();
            }
            keys.Dispose();
            Console.SetOut(console);
        }

        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                game.Update();
                game.Render();
            }
        }

        internal void Hold(string keyNames, int frames)
        {
            keys.Type(keyNames);
            Frames(frames);
            // One more frame after the release lets the game take the empty line before anything
            // else is typed.
            keys.Type("");
            Frames(1);
        }

        internal void Press(string keyName)
        {
            Hold(keyName, 1);
        }

        // Escape opens the menu on its first item; Down goes to each item, Return picks it
        internal void PickInMenu(params int[] items)
        {
            Press("Escape");
            int lit = 0;
            foreach (int item in items)
            {
                // lit carries over between picks, so items go in ascending order: (3, 5, 7)
                // presses Down 3, then 2, then 2 times.
                for (; lit < item; lit++)
                {
                    Press("DownArrow");
                }
                Press("Return");
            }
            Frames(1);
        }

        internal static SimpleChar Character(int index)
        {
            return Game.CharacterManager.GetCharacter(index);
        }

        internal static void Place(int character, float x, float z)
        {
            Character(character).Position = new Vector3D(x, Character(character).Position.Y, z);
        }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static string[] LogLines()
        {
            FileInfo newest = new DirectoryInfo("log").GetFiles("gameLog*.txt").OrderBy(f => f.LastWriteTimeUtc).Last();
            // FileShare.ReadWrite lets the log be read while the server still has it open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        // one 64-byte Wiimote packet to the server's port on this machine; returns once the server holds it
        internal static void Send(int client, int wiimote, bool a = false, bool b = false, byte dpad = 0,
            double x = 0, double y = 0, double z = 0, int[] ir = null, int length = 64)
        {
            byte[] packet = new byte[64];
            packet[0] = (byte)client;
            packet[1] = (byte)wiimote;
            packet[2] = (byte)(a ? 1 : 0);
            packet[3] = (byte)(b ? 1 : 0);
            BitConverter.GetBytes(x).CopyTo(packet, 4);
            BitConverter.GetBytes(y).CopyTo(packet, 12);
            BitConverter.GetBytes(z).CopyTo(packet, 20);
            if (ir != null)
            {
                // Each IR dot has a flag byte (28, 37) followed by its X and Y as 4-byte integers;
                // the three doubles fill bytes 4 to 27.
                packet[28] = packet[37] = 1;
                BitConverter.GetBytes(ir[0]).CopyTo(packet, 29);
                BitConverter.GetBytes(ir[1]).CopyTo(packet, 33);
                BitConverter.GetBytes(ir[2]).CopyTo(packet, 38);
                BitConverter.GetBytes(ir[3]).CopyTo(packet, 42);
            }
            packet[46] = dpad;
            using (UdpClient sender = new UdpClient())
            {
                sender.Send(packet, length, "localhost", 5100);
            }
            // Short packets, clients outside 1 to 4 and Wiimotes above 3 are not waited for, since
            // no slot is expected to take them.
            if (length < 64 || client < 1 || wiimote > 3 || client > 4)
            {
                return;
            }
            // Client c, Wiimote w fill slot (c - 1) * 4 + w, so client 2, Wiimote 1 is slot 5; its
            // raw bytes are polled every millisecond, up to 5000 times, until they equal the
            // packet.
            byte[] held = Game.WiimoteManager.GetWiimoteData((client - 1) * 4 + wiimote).rawdata;
            for (int i = 0; i < 5000 && !held.SequenceEqual(packet); i++)
            {
                Thread.Sleep(1);
            }
            Assert.Equal(packet, held);
        }
    }
}

// Stand-in for Managed DirectX DirectInput (Microsoft.DirectX.DirectInput), the keyboard device.
// It reads standard input: each line names the keys held down from then on, by Key names
// ("DownArrow", "UpArrow RightArrow"); an empty line releases them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Microsoft.DirectX.DirectInput
{
    public enum Key
    {
        Escape,
        Return,
        A,
        S,
        UpArrow,
        DownArrow,
        LeftArrow,
        RightArrow
    }

    [Flags]
    public enum CooperativeLevelFlags
    {
        NonExclusive = 2,
        Foreground = 4
    }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6f1d2b61-d5a0-11cf-bfc7-444553540000");
    }

    public class Device
    {
        private ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private Key[] pressedKeys = new Key[0];
        private Thread readerThread;

        public Device(Guid deviceGuid)
        {
        }

        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevelFlags flags)
        {
        }

        public void Acquire()
        {
            if (readerThread != null)
            {
                return;
            }
            TextReader input = Console.In;
            readerThread = new Thread(delegate()
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                }
            });
            readerThread.IsBackground = true;
            readerThread.Start();
        }

        public void Unacquire()
        {
            pressedKeys = new Key[0];
        }

        // takes at most one typed line a call, so a press and its release are seen on two frames
        public Key[] GetPressedKeys()
        {
            string line;
            if (lines.TryDequeue(out line))
            {
                string[] names = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Key[] keys = new Key[names.Length];
                int count = 0;
                foreach (string name in names)
                {
                    if (Enum.TryParse(name, out keys[count]) && Enum.IsDefined(typeof(Key), keys[count]))
                    {
                        count++;
                    }
                }
                Array.Resize(ref keys, count);
                pressedKeys = keys;
            }
            return pressedKeys;
        }
    }
}

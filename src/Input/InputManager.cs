/*
 * Receives wiimote state over UDP and turns it into fields for each controller. A background
 * thread blocks on the socket and copies each packet into one of 16 fixed 64-byte buffers, chosen
 * by the client and wiimote numbers in its first two bytes. Update, on the game thread, parses
 * each buffer into its WiimoteData while holding a lock on that buffer, the object both threads
 * share. Init opens the socket on port 5100, Reset clears the buffers and starts a new receiver
 * thread, and Deinit stops the thread and closes the socket.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Garmelia.FinderKeeperServer.Input
{
    class InputManager
    {
        private const int ServerPortNumber = 5100;
        private const int ClientPortNumber = 5101;
        
        public const int MaxConnectedClient = 4;
        public const int MaxWiimotePerClient = 4;
        /// <summary>
        /// 4 clients × 4 wiimotes gives 16 slots, indexed 0 to 15.
        /// </summary>
        public const int MaxConnectedWiimotes = MaxConnectedClient * MaxWiimotePerClient;

        /// <summary>
        /// Shorter packets are dropped, and only this many bytes of a longer packet are copied.
        /// </summary>
        private const int SizeOfRawData = 64;
        private UdpClient networkServer;
        private WiimoteData[] wiimoteDataList;
        private Thread receiverThread;
           
        public int Init()
        {
            receiverThread = null;

            // init wiimotes containers
            wiimoteDataList = new WiimoteData[MaxConnectedWiimotes];

            for (int i = 0; i < MaxConnectedWiimotes; i++)
            {
                wiimoteDataList[i] = new WiimoteData();
                wiimoteDataList[i].rawdata = new byte[SizeOfRawData];
            }

            // listening port
            networkServer = new UdpClient(ServerPortNumber);
            Console.WriteLine("waiting for Wiimote data");

            return 0;
        }

        /// <summary>
        /// Parsed state of one slot. rawdata is both the buffer the receiver writes and the object
        /// both threads lock.
        /// </summary>
        public class WiimoteData
        {
            public bool isAvailable;
            public byte[] rawdata;

            public bool buttonA, buttonB;

            public bool dpadUp, dpadDown, dpadLeft, dpadRight;

            public double X;
            public double Y;
            public double Z;

            public bool isIr1Active;
            public bool isIr2Active;
            public int IR1X, IR1Y;
            public int IR2X, IR2Y;
        }

        public int Deinit()
        {
            if (receiverThread != null && receiverThread.IsAlive)
            {
                receiverThread.Abort();
            }

            networkServer.Close();

            for (int i = 0; i < MaxConnectedWiimotes; i++)
            {
                wiimoteDataList[i].rawdata = new byte[SizeOfRawData];
            }
            wiimoteDataList = null;

            return 0;
        }



        private void ReceiverThreadWork()
        {
            try
            {
                // Receive overwrites this endpoint with the sender's address on each call.
                IPAddress anyIPaddress = IPAddress.Parse("127.0.0.1");
                IPEndPoint anyEndpoint = new IPEndPoint(anyIPaddress, ServerPortNumber);

                while (true)
                {
                    byte[] rawdata = networkServer.Receive(ref anyEndpoint);

                    if (rawdata == null || rawdata.Length < SizeOfRawData)
                    {
                        continue;
                    }

                    // Byte 0 is a 1-based client number and byte 1 a 0-based wiimote number:
                    // client 2, wiimote 3 maps to slot (2-1)*4+3 = 7. Client 0 and wiimote numbers
                    // of 4 or more are dropped. Client numbers above 4 give slots of 16 or more,
                    // which the range check drops.
                    int clientCode = rawdata[0];
                    
                    if (clientCode > 0 && rawdata[1] < MaxWiimotePerClient)
                    {
                        int wiimoteCode = (clientCode - 1) * MaxWiimotePerClient + rawdata[1];

                    
                        if (wiimoteCode >= 0 && wiimoteCode < MaxConnectedWiimotes)
                        {
                            // a packet is available

                            // copy all rawdata
                            byte[] localrawData = wiimoteDataList[wiimoteCode].rawdata;

                            // Holding the slot's lock while copying keeps Update from parsing a
                            // half-written packet.
                            lock (localrawData)
                            {
                                for (int i = 0; i < SizeOfRawData; i++)
                                {
                                    localrawData[i] = rawdata[i];
                                }
                            }

                        }
                    }
                }
            }
            catch (ThreadAbortException threadex)
            {
                // An abort from Reset or Deinit ends the thread here. Any other exception ends it
                // too, and no data arrives until the next Reset.
                Console.WriteLine("thread is aborted: {0} ", threadex.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

        }

        

        /// <summary>
        /// Aborts any running receiver and always makes a new Thread, because a thread cannot be
        /// started twice. It zeroes every buffer before starting the new one, so old packets are
        /// not parsed. isAvailable is left as it is.
        /// </summary>
        public int Reset()
        {
            if (receiverThread != null)
            {
                if (receiverThread.IsAlive)
                {
                    receiverThread.Abort();
                }
                receiverThread = null;
            }

            for (int index = 0; index < MaxConnectedWiimotes; index++)
            {
                byte[] localrawData = wiimoteDataList[index].rawdata;

                for (int i = 0; i < SizeOfRawData; i++)
                {
                    localrawData[i] = 0;
                }
            }

            if (receiverThread == null)
            {
                // create a newer one
                receiverThread = new Thread(new ThreadStart(ReceiverThreadWork));
            }

            receiverThread.IsBackground = true;
            receiverThread.Start();

            return 0;
        }

        public int Update()
        {
            for (int i = 0; i < MaxConnectedWiimotes; i++)
            {

                WiimoteData localWiimoteData = wiimoteDataList[i];
                byte[] localrawData = localWiimoteData.rawdata;
                

                lock (localrawData)
                {
                    if (!localWiimoteData.isAvailable)
                    {
                        // isAvailable latches: it turns true at the first buffer with a nonzero
                        // client byte and is never cleared here.
                        localWiimoteData.isAvailable = (localrawData[0] > 0);
                    }

                    if (localWiimoteData.isAvailable)
                    {
                        localWiimoteData.buttonA = (localrawData[2] == 1);
                        localWiimoteData.buttonB = (localrawData[3] == 1);

                        // Byte 46 holds the d-pad bits: bit 0 up, 1 down, 2 left, 4 right.
                        byte dPad = localrawData[46];

                        localWiimoteData.dpadUp = ((dPad & 1 << 0) == 1 << 0);
                        localWiimoteData.dpadDown = ((dPad & 1 << 1) == 1 << 1);
                        localWiimoteData.dpadLeft = ((dPad & 1 << 2) == 1 << 2);
                        localWiimoteData.dpadRight = ((dPad & 1 << 4) == 1 << 4);


                        // Three 8-byte doubles sit at offsets 4, 12 and 20, and 4-byte IR ints at
                        // 29/33 and 38/42, read in the machine's byte order. When an IR flag byte
                        // is not 1, the previous coordinates are kept.
                        localWiimoteData.X = BitConverter.ToDouble(localrawData, 4);
                        localWiimoteData.Y = BitConverter.ToDouble(localrawData, 12);
                        localWiimoteData.Z = BitConverter.ToDouble(localrawData, 20);

                        localWiimoteData.isIr1Active = (localrawData[28] == 1);
                        if (localWiimoteData.isIr1Active)
                        {
                            localWiimoteData.IR1X = BitConverter.ToInt32(localrawData, 29);
                            localWiimoteData.IR1Y = BitConverter.ToInt32(localrawData, 33);
                        }

                        localWiimoteData.isIr2Active = (localrawData[37] == 1);
                        if (localWiimoteData.isIr2Active)
                        {
                            localWiimoteData.IR2X = BitConverter.ToInt32(localrawData, 38);
                            localWiimoteData.IR2Y = BitConverter.ToInt32(localrawData, 42);
                        }
                    }
                }

            
            }

            return 0;
        }

        public WiimoteData GetWiimoteData(int inputID)
        {
            WiimoteData wiimoteData;
            try
            {
                // An index outside 0 to 15 throws, and the catch turns it into null, so callers
                // must check for null.
                wiimoteData = wiimoteDataList[inputID];
            }
            catch
            {
                wiimoteData = null;
            }

            return wiimoteData;
        }

        public WiimoteData GetWiimoteData(int clientCode, int wiimoteCode)
        {
            // Client numbers are 1-based: client 1, wiimote 0 is slot 0, and client 4, wiimote 3
            // is slot 15.
            int globalWiimoteID = (clientCode - 1) * MaxWiimotePerClient + wiimoteCode;

            return GetWiimoteData(globalWiimoteID);

        }

        public enum InputSourceType : byte
        {
            JoystickKeyboard,
            WiimoteIR,
            WiimoteAccelerometer,
            WiimoteDpad
        }
    }
}

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace EMUC_Sample
{
    class Program
    {
        //=================================
        #region structure

        /// <summary>
        /// EMUC information
        /// </summary>
        public struct VER_INFO
        {
            /// <summary>
            /// Firmware version
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string fw;

            /// <summary>
            /// API version
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string api;
        }

        /// <summary>
        /// CAN Data frame information
        /// </summary>
        public struct DATA_INFO
        {
            /// <summary>
            /// the number of port that is in use
            /// </summary>
            public int com_port;

            /// <summary>
            /// the CAN bus channel in use
            /// </summary>
            public int channel;

            /// <summary>
            /// frame mode, 0:standard, 1:extended
            /// </summary>
            public int mod;

            /// <summary>
            /// frame type, 0:data frame, 1:remote frame
            /// </summary>
            public int rtr;

            /// <summary>
            /// the length of the data saved in data frame
            /// </summary>
            public int dlc;

            /// <summary>
            /// CAN bus ID
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
            public byte[] id;

            /// <summary>
            /// Data saved in data frame
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] data;
        }

        #endregion
        //=================================

        //=================================
        #region API function

        /// <summary>
        /// Open EMUC device
        /// </summary>
        /// <param name="port">
        /// The number of port that is going to be used
        /// </param>
        /// <returns>
        /// 0 : success
        /// 1 : failed
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
        public static extern int EMUCOpenDevice(int port);

        /// <summary>
        /// Close EMUC device
        /// </summary>
        /// <param name="port">
        /// The number of port that is being used
        /// </param>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void EMUCCloseDevice(int port);

        /// <summary>
        /// Get EMUC information
        /// </summary>
        /// <param name="port">
        /// The number of port that is being used
        /// </param>
        /// <param name="ver">
        /// Firmware version and API version
        /// </param>
        /// <returns>
        /// 0 : success
        /// 1 : failed
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMUCShowVer(int port, ref VER_INFO ver);

        /// <summary>
        /// Set baud rate of CAN bus
        /// </summary>
        /// <param name="port">
        /// The number of port that is being used
        /// </param>
        /// <param name="ch">
        /// The selected CAN bus channel
        /// </param>
        /// <param name="bdrate">
        /// n = 2000(2 kbaud) to 1000000 (1 Mbaud)
        /// The baud rate of CAN bus must between 2 kbaud ~ 1 Mbaud.
        /// </param>
        /// <returns>
        /// 0 : success
        /// 1 : failed
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMUCSetCAN(int port, int ch, int bdrate);

        /// <summary>
        /// Reset CAN bus
        /// </summary>
        /// <param name="port">
        /// The number of port that is being used
        /// </param>
        /// <returns>
        /// 0 : success
        /// 1 : failed
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMUCReset(int port);

        /// <summary>
        /// Return a CAN data frame that is received
        /// </summary>
        /// <param name="info">
        /// Store the received data
        /// </param>
        /// <returns>
        /// 0 : success
        /// 1 : failed
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMUCReceive(ref DATA_INFO info);

        /// <summary>
        /// Send a CAN data frame
        /// </summary>
        /// <param name="info">
        /// Store the data being sent
        /// </param>
        /// <returns>
        /// 0 : success
        /// 1 : failed
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EMUCSend(ref DATA_INFO info);

        /// <summary>
        /// non-blocking method, reads the frames in the receive FIFO queue.
        /// Default size of data buffer is 30
        /// </summary>
        /// <param name="info">
        /// Get all the data send from CAN bus, the number is given by return value
        /// </param>
        /// <param name="cnt">
        /// the max data the info can store
        /// </param>
        /// <param name="interval">
        /// the polling interval in unit of ms
        /// </param>
        /// <returns>
        /// The number of data in the receive buffer (the data number in info)
        /// </returns>
        [DllImport("lib_emuc.dll", CharSet= CharSet.Ansi, CallingConvention= CallingConvention.Cdecl)]
        public static extern int EMUCReceiveNonblock([MarshalAs(UnmanagedType.LPArray), In, Out]
            DATA_INFO[] info, int cnt, uint interval);
        #endregion
        //=================================



        //declare some variable to control thread
        public static Thread thRecv = new Thread(Recv);
        /// <summary>
        /// The threads are foreground threads, so the process stays alive after Main returns unless
        /// they stop.
        /// </summary>
        public static Thread thSend = new Thread(Send);
        public static DATA_INFO data_send = new DATA_INFO();
        /// <summary>
        /// Thirty slots match the default buffer size of EMUCReceiveNonblock and the cnt passed in
        /// Recv.
        /// </summary>
        public static DATA_INFO[] data_recv = new DATA_INFO[30];
        /// <summary>
        /// Both thread loops poll this flag; Main sets it once Enter is pressed, so both threads
        /// end and the process exits.
        /// </summary>
        public static bool is_exit = false;



        //some functions
        private static void Send()
        {
            // These sizes must match the SizeConst values in DATA_INFO, or marshalling rejects or
            // truncates the arrays.
            const int idNum = 4;
            const int dataNum = 8;

            byte[] id = new byte[idNum];
            byte[] data = new byte[dataNum];

            // Mode 1 marks an extended frame, so all four ID bytes are used; rtr 0 makes it a data
            // frame.
            data_send.mod = 1;
            data_send.rtr = 0;
            // dlc is 8, the full payload size, since data's length is fixed by dataNum.
            data_send.dlc = data.Length;

            for (int i = 0; i < idNum; i++)
            {
                // Every ID byte is 0xFF.
                id[i] = 0xFF;
            }
            data_send.id = id;

            for (int j = 0; j < dataNum; j++)
            {
                // Payload counts down from 0xFF: FF FE FD FC FB FA F9 F8.
                data[j] = Convert.ToByte(0xFF - j);
            }
            data_send.data = data;

            try
            {
                while (!is_exit)
                {
                    // A thread joining itself never returns true, so this is a 500 ms wait between
                    // sends that ends only when the loop re-checks is_exit; the send result is
                    // ignored.
                    if (thSend.Join(TimeSpan.FromMilliseconds(500)) == false)
                    {
                        EMUCSend(ref data_send);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                
            }
        }

        private static void Recv()
        {
            try
            {
                // Each slot is stamped with the port and channel before the first receive; port
                // comes from data_send, so find_dev must have run before this thread starts.
                for (int i = 0; i < 30; i++)
                {
                    data_recv[i].com_port = data_send.com_port;
                    data_recv[i].channel = 2;
                }

                int numFrame;
                while (!is_exit)
                {
                    // Fills up to 30 frames, matching data_recv's length; a cnt larger than the
                    // array would let the native side write past it.
                    numFrame = EMUCReceiveNonblock(data_recv, 30, 1000);
                    if (numFrame > 0)
                    {
                        Console.WriteLine("count:" + numFrame);
                        for (int i = 0; i < numFrame; i++)
                        {
                            // Standard frames carry an 11-bit ID, so only the last two ID bytes
                            // are printed; extended frames print all four.
                            if (data_recv[i].mod == 0)
                                Console.WriteLine("ID: {0:X2}{1:X2}", data_recv[i].id[2], data_recv[i].id[3]);
                            else
                                Console.WriteLine("ID: {0:X2}{1:X2}{2:X2}{3:X2}", data_recv[i].id[0],
                                    data_recv[i].id[1], data_recv[i].id[2], data_recv[i].id[3]);

                            // Prints only the dlc bytes the frame carries, since bytes past dlc
                            // come from an earlier frame or are zero.
                            Console.WriteLine("Data: " + string.Join(" ",
                                data_recv[i].data.Take(data_recv[i].dlc).Select(b => b.ToString("X"))));
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {

            }
        }

        /// <summary>
        /// Probes ports 1 to 32 and stops at the first that both opens and answers a version query;
        /// a port that opens but fails the query is closed again.
        /// </summary>
        private static bool find_dev()
        {
            VER_INFO info = new VER_INFO();
            bool find = false;

            for (int port = 1; port <= 32; port++)
            {
                if (EMUCOpenDevice(port) == 0)
                {
                    if (EMUCShowVer(port, ref info) == 0)
                    {
                        find = true;
                        Console.WriteLine("FW: " + info.fw);
                        Console.WriteLine("API: " + info.api);

                        // Only the first matching port is kept, and every send and receive goes to
                        // it.
                        data_send.com_port = port;
                        // Send uses channel 1 while Recv polls channel 2.
                        data_send.channel = 1;
                        break;
                    }
                    EMUCCloseDevice(port);
                }
            }

            return find;
        }

        static void Main(string[] args)
        {
            Console.WriteLine("EMUC C# Demo");

            if (find_dev())
            {
                // Recv starts first so its slots are set up before any frame is sent.
                thRecv.Start();
                thSend.Start();
            }
            else
            {
                Console.WriteLine("Can not find any EMUC device !");
            }
            // Waits for Enter, then tells the working threads to stop.
            Console.ReadLine();
            is_exit = true;
            // A found device's port is closed once both threads have ended.
            if (data_send.com_port != 0)
            {
                thRecv.Join();
                thSend.Join();
                EMUCCloseDevice(data_send.com_port);
            }
        }
    }
}

/*
 * Records game events to a timestamped text file using two swapped buffers. AddLog fills logQueue;
 * WritesLogToFile swaps it with threadQueue and starts a background thread that formats and writes
 * the swapped records, so the game keeps logging while the write runs. Update counts frames and
 * flushes on a fixed cycle. Reset closes any previous file and opens a new one with a header line.
 * Deinit writes the remaining records and waits for the writer. Reset must run before AddLog so
 * the frame counter and file are set.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Garmelia.FinderKeeperServer.Interfaces;
using Garmelia.FinderKeeperServer.Input;

namespace Garmelia.FinderKeeperServer {
    class SystemRecorder : IGameComponent {

        public enum LogType : byte {
            Header,
            Position,
            GetItem,
        }

        public struct LogData
        {
            public int frame;
            public LogType eventType;
            public int charId;
            public float charPosX;
            public float charPosY;
            public float charSpeedX;
            public float charSpeedY;
        }

        /// <summary>
        /// Reset sets the countdown to 120 and Update flushes once it drops below zero, so a flush
        /// happens every 121 frames.
        /// </summary>
        const int WriterCycleFrame = 120; 
        const int MaxRecordNumberLogQueue = 64;

        const string LogFolderPrefix = "log/gameLog";
        const char StringSeparator = ';';

        int tickerGameFrame;
        int tickerCountdownWriter;

        /// <summary>
        /// AddLog flushes as soon as the 64th record is stored, so the index never runs past the
        /// array.
        /// </summary>
        private LogData[] logQueue = new LogData[MaxRecordNumberLogQueue];
        int currentLogQueueIndex;
        
        private LogData[] threadQueue = new LogData[MaxRecordNumberLogQueue];
        int threadQueueLength;

        private StreamWriter file;
        private StringBuilder tempLogString;
        private Thread writerThread;
        
        public int Init()
        {
            tempLogString = new StringBuilder();
            tempLogString.Capacity = 32;
            
            return 0;
        }
        
        public int Deinit()
        {
            if (file != null) {
                WritesLogToFile();
                writerThread.Join();
                file.Flush(); file.Close();
            }
        
            tempLogString = null;
            return 0;
            
        }
        
        public int Update()
        {
            // write log to file
            tickerCountdownWriter--;
            tickerGameFrame++;
            
            if (tickerCountdownWriter < 0) {
                tickerCountdownWriter = WriterCycleFrame;
                WritesLogToFile();
            }
        
            return 0;
        }
        
        public int Reset()
        {
            tickerCountdownWriter = WriterCycleFrame;
            tickerGameFrame = 0;
            int inputUsedCode = 0;
            switch (Game.CharacterManager.InputDataSource) {
            case InputManager.InputSourceType.JoystickKeyboard:
                inputUsedCode = 0;
                break;
            case InputManager.InputSourceType.WiimoteAccelerometer:
                inputUsedCode = 1;
                break;
            case InputManager.InputSourceType.WiimoteDpad:
                inputUsedCode = 2;
                break;
            case InputManager.InputSourceType.WiimoteIR:
                inputUsedCode = 3;
                break;
            }

            int numberOfPlayersPerCharacter = Game.CharacterManager.NumOfPlayersPerCharacter;

            // The name is log/gameLog followed by a 14-digit local timestamp and .txt. If the file
            // cannot be created, file stays null and records are dropped.
            string filename = LogFolderPrefix + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            // The header uses commas while records use ';'. With Wiimote IR input and one player
            // per character it reads "Header,3,1".
            string logString = LogType.Header.ToString() + ',' + inputUsedCode + ',' + numberOfPlayersPerCharacter;

            // Writes any pending records to the old file and waits for that write to finish before
            // closing it.
            if (file != null) {
                WritesLogToFile();
                writerThread.Join();
                file.Close();
            }
            try {
                file = new StreamWriter(filename);
            }
            catch (Exception)
            {
                file = null;
            }

            if (file != null) {
                file.WriteLine(logString);
                file.Flush();
            }
            
            // Any records still queued are discarded, so the new file starts clean.
            currentLogQueueIndex = 0; // reset queue
            threadQueueLength = 0;
            return 0;
        }

        public void AddLog(LogData theLogData)
        {
            // The frame stamp overwrites whatever the caller put in the frame field.
            theLogData.frame = tickerGameFrame;
            logQueue[currentLogQueueIndex] = theLogData;
            currentLogQueueIndex++;

            if (currentLogQueueIndex >= MaxRecordNumberLogQueue) {	    
                WritesLogToFile();
            }
        }
        
        void WritesLogToFile()
        {
            // one writer at a time: the previous one still reads the thread queue
            if (writerThread != null) writerThread.Join();
            // The length is captured before the swap. After the swap, the writer thread owns
            // threadQueue while the game fills the other array.
            threadQueueLength = currentLogQueueIndex;
            LogData[] tmp = threadQueue;
            threadQueue = logQueue;
            logQueue = tmp;
            currentLogQueueIndex = 0;
            
            writerThread = new Thread(new ThreadStart(WriterThread));
            // A background thread does not keep the process alive; Deinit joins it so the last
            // batch is written.
            writerThread.IsBackground = true;
            writerThread.Start();
        }
        
        void WriterThread()
        {
            // Without an open file, the swapped records are simply dropped.
            if (file == null) return;

            for (int i = 0; i < threadQueueLength; i++) {
                LogData aLog = threadQueue[i];
                
                // Each record becomes one line of frame;type;id;x;y;speedX;speedY with a trailing
                // separator, for example "240;Position;2;10;-30;0;1;". The file is flushed after
                // every line.
                tempLogString.Length = 0;
                tempLogString.Append(aLog.frame); tempLogString.Append(StringSeparator);
                tempLogString.Append(aLog.eventType.ToString()); tempLogString.Append(StringSeparator);
                tempLogString.Append(aLog.charId); tempLogString.Append(StringSeparator);
                tempLogString.Append(aLog.charPosX); tempLogString.Append(StringSeparator);
                tempLogString.Append(aLog.charPosY); tempLogString.Append(StringSeparator);
                tempLogString.Append(aLog.charSpeedX); tempLogString.Append(StringSeparator);
                tempLogString.Append(aLog.charSpeedY); tempLogString.Append(StringSeparator);
                file.WriteLine(tempLogString.ToString());
                file.Flush();
            }
        }
            
    }
}

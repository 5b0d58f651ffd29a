using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

using GeneralEventArg;
using NLog;

namespace HardwareMessageHandlers
{
    public class HardwareMessageHandler
    {
        #region queueVariables
        private BlockingCollection<Task> Queue = new BlockingCollection<Task>();
        #endregion

        public event EventHandler<GeneralEventArgs> FatalError;

        #region constructorsDestructors

        public HardwareMessageHandler(string name)
        {
            // one thread runs the queued tasks one at a time, in the order they came
            new Thread(() =>
            {
                foreach (Task task in Queue.GetConsumingEnumerable())
                    task.RunSynchronously();
            }) { Name = name, IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Queue.CompleteAdding();// the thread ends once the queue is empty
        }

        #endregion

        #region queueMethods

        // Queues the unstarted task, waits for it and returns its result (null for a plain Task)
        public object AddTaskToQueueAndRun(Task task)
        {
            Queue.Add(task);
            try
            {
                task.Wait();
            }
            catch (AggregateException e)
            {
                // no reply, a wrong echo or a bad CRC from the device
                if (e.InnerException is System.IO.IOException || e.InnerException is TimeoutException)
                    FatalError?.Invoke(this, new GeneralEventArgs(e.InnerException));
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();// the task's own exception
            }
            return (task as Task<object>)?.Result;
        }

        #endregion

        #region serialMethods

        public void SendSerialBytesWithLogging(SerialPort port, byte[] message, string deviceName, Logger logger)
        {
            logger.Trace("Sent to " + deviceName + ": " + BitConverter.ToString(message));
            port.Write(message, 0, message.Length);
        }

        // Reads exactly count bytes; the port's TimeoutException goes out when nothing comes
        public byte[] RecieveSerialBytesWithLogging(SerialPort port, string deviceName, Logger logger, int count)
        {
            byte[] message = new byte[count];
            for (int read = 0; read < count;)
                read += port.Read(message, read, count - read);
            logger.Trace("Recieved from " + deviceName + ": " + BitConverter.ToString(message));
            return message;
        }

        #endregion
    }
}

// A stand-in for the ED4's USB HID bootloader device: a stream open to it.
using System;
using System.Collections.Generic;
using System.Threading;
using HidSharp;

namespace BootloaderStub
{
    /// <summary>
    /// Hands each output report to the device and reads the input reports that the device
    /// answered while this stream was open.
    /// </summary>
    public class BootloaderStream : HidStream
    {
        private readonly BootloaderDevice device;
        private readonly Queue<byte[]> inputReports = new Queue<byte[]>();

        internal BootloaderStream(BootloaderDevice device) : base(device)
        {
            this.device = device;
        }

        public override int ReadTimeout { get; set; } = 3000;
        public override int WriteTimeout { get; set; } = 3000;

        internal void AddInputReport(byte[] report)
        {
            lock (inputReports)
            {
                inputReports.Enqueue(report);
                Monitor.Pulse(inputReports);
            }
        }

        /// <summary>
        /// Gives the next input report, waiting up to ReadTimeout for one.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (inputReports)
            {
                if (inputReports.Count == 0 && !Monitor.Wait(inputReports, ReadTimeout))
                {
                    throw new TimeoutException("The device did not answer.");
                }
                byte[] report = inputReports.Dequeue();
                int length = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, length);
                return length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            device.ReceiveOutputReport(buffer, offset, count);
        }

        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            device.CloseStream(this);
            base.Dispose(disposing);
        }
    }
}

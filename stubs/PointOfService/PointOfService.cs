// Stand-in for Microsoft POS for .NET, which no package registry serves, and for the receipt
// printer behind it. It holds only the members that src/Main.cs calls, written from those
// callers. The printer's paper is Console.Out.
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.PointOfService
{
    public enum PrinterStation
    {
        Receipt
    }

    public enum PrinterTransactionControl
    {
        Normal,
        Transaction
    }

    public class PosControlException : Exception
    {
        public PosControlException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// What PosExplorer.GetDevice found: the one installed device.
    /// </summary>
    public class DeviceInfo
    {
        internal DeviceInfo()
        {
        }
    }

    public class PosExplorer
    {
        private const string DEVICE_TYPE = "PosPrinter";
        private const string LOGICAL_NAME = "PosPrinter";

        private static readonly DeviceInfo receiptPrinter = new DeviceInfo();

        public DeviceInfo GetDevice(string type, string logicalName)
        {
            if (type == DEVICE_TYPE && logicalName == LOGICAL_NAME)
            {
                return receiptPrinter;
            }

            return null;
        }

        public object CreateInstance(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException("deviceInfo");
            }

            return new PosPrinter();
        }
    }

    /// <summary>
    /// The stand-in receipt printer. Open, Claim, DeviceEnabled, Release and Close must come in
    /// that order; the claim is exclusive across all instances.
    /// </summary>
    public class PosPrinter
    {
        // ESC '|', digits and lower-case letters, up to and including the first upper-case letter.
        private static readonly Regex escapeSequence = new Regex("\u001b\\|[0-9a-z]*[A-Z]");
        private static readonly object claimLock = new object();
        private static PosPrinter claimHolder;

        private readonly int[] recLineCharsList = { 42, 56 };
        private int recLineChars = 42;
        private bool isOpen;
        private bool deviceEnabled;
        // Null outside transaction mode; inside it, what PrintNormal has sent and not yet printed.
        private StringBuilder transaction;

        public int[] RecLineCharsList
        {
            get { return (int[])recLineCharsList.Clone(); }
        }

        public int RecLineChars
        {
            get { return recLineChars; }
            set
            {
                RequireEnabled();
                if (Array.IndexOf(recLineCharsList, value) < 0)
                {
                    throw new PosControlException("RecLineChars " + value + " is not in RecLineCharsList.");
                }
                recLineChars = value;
            }
        }

        public bool DeviceEnabled
        {
            get { return deviceEnabled; }
            set
            {
                RequireClaimed();
                deviceEnabled = value;
            }
        }

        public void Open()
        {
            if (isOpen)
            {
                throw new PosControlException("The device is already open.");
            }
            isOpen = true;
        }

        public void Claim(int timeout)
        {
            RequireOpen();

            lock (claimLock)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);

                while (claimHolder != null && claimHolder != this)
                {
                    TimeSpan remaining = deadline - DateTime.UtcNow;

                    if (remaining <= TimeSpan.Zero)
                    {
                        throw new PosControlException("The device is claimed by another instance.");
                    }
                    Monitor.Wait(claimLock, remaining);
                }
                claimHolder = this;
            }
        }

        public void Release()
        {
            RequireClaimed();
            GiveUpClaim();
        }

        public void Close()
        {
            RequireOpen();
            GiveUpClaim();
            isOpen = false;
        }

        public void PrintNormal(PrinterStation station, string data)
        {
            RequireEnabled();
            string text = escapeSequence.Replace(data, "");
            if (transaction != null)
            {
                transaction.Append(text);
            }
            else
            {
                Console.Out.Write(text);
            }
        }

        /// <summary>
        /// Transaction starts transaction mode, where PrintNormal only buffers; Normal prints the
        /// buffer and ends it. Each is illegal in the mode it would enter.
        /// </summary>
        public void TransactionPrint(PrinterStation station, PrinterTransactionControl control)
        {
            RequireEnabled();
            if ((control == PrinterTransactionControl.Transaction) == (transaction != null))
            {
                throw new PosControlException("TransactionPrint " + control + " is illegal in this mode.");
            }
            if (control == PrinterTransactionControl.Transaction)
            {
                transaction = new StringBuilder();
            }
            else
            {
                Console.Out.Write(transaction.ToString());
                transaction = null;
            }
        }

        private void RequireOpen()
        {
            if (!isOpen)
            {
                throw new PosControlException("The device is not open.");
            }
        }

        private void RequireClaimed()
        {
            if (claimHolder != this)
            {
                throw new PosControlException("The device is not claimed.");
            }
        }

        private void RequireEnabled()
        {
            if (!deviceEnabled)
            {
                throw new PosControlException("The device is not enabled.");
            }
        }

        private void GiveUpClaim()
        {
            lock (claimLock)
            {
                if (claimHolder == this)
                {
                    claimHolder = null;
                    Monitor.PulseAll(claimLock);
                }
            }
            deviceEnabled = false;
        }
    }
}

/*
 * Prints a fixed-layout receipt on a POS for .NET PosPrinter. Connect looks up the device, creates
 * it, then opens, claims and enables it and records the outcome in isReady. PrintTicket sends the
 * whole ticket on the receipt station inside one transaction: a header, blank customer fields, a
 * padded total, the service description, the note, and a date and number line. Disconnect
 * disables, releases and closes the device. All methods share m_Printer, so PrintTicket needs a
 * successful Connect first; otherwise m_Printer is null and the first print call throws.
 */
using System;
using Microsoft.PointOfService;

namespace EpsonPrinterDriver
{
    public class Main
    {
        #region properties

        /// <summary>
        /// Serves two purposes: it caps how many entries GetRecLineChars copies, and it is the
        /// divisor for the width of the total line.
        /// </summary>
        private const int MAX_LINE_WIDTHS = 2;

        /// <summary>
        /// Only Connect and Disconnect write this flag. PrintTicket never reads it.
        /// </summary>
        private bool isReady;

        public PosPrinter m_Printer;

        /// <summary>
        /// The public setter changes only the flag and does not touch the device.
        /// </summary>
        public bool IsReady
        {
            get { return isReady; }
            set { isReady = value; }
        }

        #endregion

        #region initializer

        public Main()
        {

        }

        #endregion

        /// <summary>
        /// Fills the space between strBuf and strPrice so the result is iLineChars long. For
        /// example, width 21 with "Total:" (6) and "12.5 eur" (8) gives 7 spaces. If the two
        /// strings already reach the width, no space is added and the result can be longer. A null
        /// argument throws inside the try, so the strings are joined without padding.
        /// </summary>
        public string MakePrintString(int iLineChars, string strBuf, string strPrice)
        {
            int iMakeSpacing = 0;
            string strSpace = "";

            try
            {
                iMakeSpacing = iLineChars - (strBuf.Length + strPrice.Length);

                for (int iCount = 0; iCount < iMakeSpacing; iCount++)
                {
                    strSpace += " ";
                }
            }
            catch (Exception)
            {
            }

            return strBuf + strSpace + strPrice;
        }

        public bool PrintTicket(
            string company,
            string adress1,
            string adress2,
            string adress3,
            string phoneNumber,
            string nif,
            string email,
            string serviceDescription,
            string note,
            DateTime date,
            long number,
            double value
            )
        {
            // Holds up to two widths that GetRecLineChars reads from the device. Index 0 is used
            // for restoring and index 1 for the narrower sections.
            int[] RecLineChars = new int[MAX_LINE_WIDTHS];
            string strBuffer;
            string alignLeft = "\u001b|cA";
            string negrito = "\u001b|bC";
            string widthDouble = "\u001b|2C";

            try
            {
                // Transaction mode holds the lines until the TransactionPrint with Normal at the end.
                m_Printer.TransactionPrint(PrinterStation.Receipt, PrinterTransactionControl.Transaction);

                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + negrito + widthDouble + company + "\n");

                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + adress1 + "\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + adress2 + "\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + adress3 + "\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + "Tlf: " + phoneNumber + "\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + "NIF: " + nif + "\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + "Email: " + email + "\n");

                m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|20uF");

                m_Printer.PrintNormal(PrinterStation.Receipt, negrito + "Idenficação do Cliente\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, "Nome:___________________________________\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, "Morada:_________________________________\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, "Localidade:_____________________________\n");
                m_Printer.PrintNormal(PrinterStation.Receipt, "NIF:____________________________________\n");

                m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|20uF");

                // Pads to half the current RecLineChars, since this line is later printed after
                // the widthDouble prefix. For example, 42 columns gives a 21-column total.
                string total = MakePrintString(m_Printer.RecLineChars / MAX_LINE_WIDTHS, "Total:", value + " eur");

                m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|20uF");

                m_Printer.PrintNormal(PrinterStation.Receipt, negrito + widthDouble + total + "\n");

                m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|20uF");

                m_Printer.PrintNormal(PrinterStation.Receipt, "Descrição do Serviço\n");

                // When the device lists at least two widths, only this line uses the second listed
                // width. The width is then set to the first listed entry, not to whatever was
                // active before.
                if (GetRecLineChars(ref RecLineChars) >= MAX_LINE_WIDTHS)
                {
                    m_Printer.RecLineChars = RecLineChars[1];
                    m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|N" + serviceDescription + "\n");
                    m_Printer.RecLineChars = RecLineChars[0];
                }
                else
                {
                    m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|N" + serviceDescription + "\n");
                }

                m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|20uF");

                m_Printer.PrintNormal(PrinterStation.Receipt, "Nota\n");

                if (GetRecLineChars(ref RecLineChars) >= MAX_LINE_WIDTHS)
                {
                    m_Printer.RecLineChars = RecLineChars[1];
                    m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + note + "\n");
                    m_Printer.RecLineChars = RecLineChars[0];
                }
                else
                {
                    m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + note + "\n");
                }

                // Day-month-year and hour:minute, then " - " and the ticket number.
                strBuffer = date.ToString("dd-MM-yyyy HH:mm") + " - " + number;

                if (GetRecLineChars(ref RecLineChars) >= MAX_LINE_WIDTHS)
                {
                    m_Printer.RecLineChars = RecLineChars[1];
                    m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + strBuffer + "\n");
                    m_Printer.RecLineChars = RecLineChars[0];
                }
                else
                {
                    m_Printer.PrintNormal(PrinterStation.Receipt, alignLeft + strBuffer + "\n");
                }

                m_Printer.PrintNormal(PrinterStation.Receipt, "\u001b|fP");

                m_Printer.TransactionPrint(PrinterStation.Receipt, PrinterTransactionControl.Normal);
            }
            catch (PosControlException posEx)
            {
                // PosControlException is rethrown, and other exceptions are not caught either.
                // True is returned only when every call succeeded.
                throw posEx;
            }

            return true;
        }

        /// <summary>
        /// Copies at most MAX_LINE_WIDTHS entries of RecLineCharsList into the array and returns
        /// how many it copied. A list of three gives 2; an empty list gives 0 and leaves the array
        /// untouched. Entries beyond the count keep their earlier values.
        /// </summary>
        long GetRecLineChars(ref int[] RecLineChars)
        {
            long max_line_widths = 0;
            long count;
            max_line_widths = m_Printer.RecLineCharsList.GetLength(0);

            if (max_line_widths == 0)
            {
                max_line_widths = 0;
            }
            else
            {
                if (max_line_widths > MAX_LINE_WIDTHS)
                {
                    max_line_widths = MAX_LINE_WIDTHS;
                }

                for (count = 0; count < max_line_widths; count++)
                {
                    RecLineChars[count] = m_Printer.RecLineCharsList[count];
                }
            }

            return max_line_widths;
        }

        public void Connect()
        {
            // The same string is passed as both the device type and the logical name to GetDevice.
            string logicalName = "PosPrinter";

            try
            {
                PosExplorer posExplorer = new PosExplorer();               
                DeviceInfo deviceInfo = null;

                // A failure in lookup or creation clears isReady and returns early, leaving
                // m_Printer as it was.
                try
                {
                    deviceInfo = posExplorer.GetDevice("PosPrinter", logicalName);

                    m_Printer = (PosPrinter)posExplorer.CreateInstance(deviceInfo);
                }
                catch (Exception)
                {
                    isReady = false;
                    return;
                }

                m_Printer.Open();
                // Claim must succeed before DeviceEnabled can be set. The argument is a timeout in
                // milliseconds.
                m_Printer.Claim(1000);
                m_Printer.DeviceEnabled = true;

                isReady = true;
            }
            catch (PosControlException)
            {
                isReady = false;
            }
        }

        public void Disconnect()
        {
            if (m_Printer != null)
            {
                // Errors from disabling or releasing are ignored so that Close in finally still
                // runs.
                try
                {
                    m_Printer.DeviceEnabled = false;
                    m_Printer.Release();
                }
                catch (PosControlException)
                {
                }
                finally
                {
                    m_Printer.Close();
                }
            }

            // Cleared even when no printer was ever created.
            isReady = false;
        }
    }
}

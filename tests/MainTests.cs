/*
 * Checks Main against the receipt printer. Connect claims the printer exclusively and Disconnect
 * frees it. PrintTicket writes the ticket to Console.Out and leaves RecLineChars at 42.
 * MakePrintString right-aligns a price. The printing test swaps Console.Out for a StringWriter and
 * CurrentCulture for InvariantCulture, restoring both in finally, and each test that connects also
 * disconnects so the next one can claim.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.PointOfService;
using Xunit;

namespace EpsonPrinterDriver.Tests
{
    // One class, so xunit runs these one at a time: they capture Console.Out and share the
    // printer's claim.
    public class MainTests
    {
        /// <summary>
        /// Fixed inputs let the printing test match text exactly; the date becomes the last line's
        /// 13-12-2026 09:05, followed by 17.
        /// </summary>
        private static bool PrintSampleTicket(Main main)
        {
            return main.PrintTicket("Oficina", "Rua 1", "Porto", "Portugal", "220000000", "500000000",
                "a@b.pt", "Troca de ecrã", "Pronto sexta", new DateTime(2026, 12, 13, 9, 5, 0), 17, 12.5);
        }

        [Fact]
        public void Connect_ClaimsPrinter_SecondMainIsRefusedWhileFirstHoldsIt()
        {
            Main first = new Main();
            Main second = new Main();
            try
            {
                first.Connect();
                Assert.True(first.IsReady);

                // First still holds the claim, so second's Connect must end with IsReady false
                // rather than throwing.
                second.Connect();
                Assert.False(second.IsReady);
            }
            finally
            {
                // Second's Disconnect must not throw even though second never held the claim, or
                // first would stay claimed for later tests.
                second.Disconnect();
                first.Disconnect();
            }
        }

        [Fact]
        public void PrintTicket_PrintsTicketAndRestoresFirstLineWidth()
        {
            Main main = new Main();
            TextWriter console = Console.Out;
            CultureInfo culture = CultureInfo.CurrentCulture;
            StringWriter paper = new StringWriter();
            try
            {
                // Invariant culture makes 12.5 print with a dot, as the Total line expects.
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                main.Connect();
                // Swapped in after Connect so the captured text begins with the ticket, which
                // StartsWith checks.
                Console.SetOut(paper);

                Assert.True(PrintSampleTicket(main));
                Assert.Equal(42, main.m_Printer.RecLineChars);
            }
            finally
            {
                Console.SetOut(console);
                CultureInfo.CurrentCulture = culture;
                main.Disconnect();
            }

            string ticket = paper.ToString();
            Assert.StartsWith("Oficina\nRua 1\nPorto\nPortugal\nTlf: 220000000\nNIF: 500000000\nEmail: a@b.pt\n", ticket);
            Assert.Contains("Nome:___________________________________\n", ticket);
            Assert.Contains("\nTotal:       12.5 eur\n", ticket);
            Assert.EndsWith("Troca de ecrã\nNota\nPronto sexta\n13-12-2026 09:05 - 17\n", ticket);
        }

        [Fact]
        public void PrintTicket_AfterDisconnect_ThrowsPosControlException()
        {
            Main main = new Main();
            main.Connect();
            main.Disconnect();

            Assert.Throws<PosControlException>(() => PrintSampleTicket(main));
        }

        [Fact]
        public void MakePrintString_PadsTextAndPriceToLineWidth()
        {
            // Worked example: "Total:" is 6 characters and "9 eur" is 5, so 4 spaces fill the line
            // to width 15.
            Assert.Equal("Total:    9 eur", new Main().MakePrintString(15, "Total:", "9 eur"));
        }

        [Fact]
        public void MakePrintString_WiderThanLineOrNull_JoinsUnpadded()
        {
            Main main = new Main();

            // Width 8 is below 6 + 6 = 12, so the parts are joined with no padding; a null text
            // gives just the price.
            Assert.Equal("Total:99 eur", main.MakePrintString(8, "Total:", "99 eur"));
            Assert.Equal("9 eur", main.MakePrintString(15, null, "9 eur"));
        }

        [Fact]
        public void Disconnect_ClearsIsReadyAndLetsAnotherMainConnect()
        {
            // Disconnect before any Connect must not throw.
            Main never = new Main();
            never.Disconnect();
            Assert.False(never.IsReady);

            Main first = new Main();
            first.Connect();
            first.Disconnect();
            Assert.False(first.IsReady);

            Main next = new Main();
            // This claim succeeds only because first's Disconnect released it.
            next.Connect();
            try
            {
                Assert.True(next.IsReady);
            }
            finally
            {
                next.Disconnect();
            }
        }
    }
}

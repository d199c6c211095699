/*
 * Top-level statements whose return value is the exit code: 1 when Connect leaves the printer not
 * ready and nothing is printed, 0 once the ticket is printed and the printer released.
 */
using System;

// A point-of-sale caller's part: connect, print one service ticket, disconnect.
EpsonPrinterDriver.Main printer = new EpsonPrinterDriver.Main();

printer.Connect();

if (!printer.IsReady)
{
    Console.WriteLine("The receipt printer is not ready.");
    return 1;
}

printer.PrintTicket(
    "Reparações Silva, Lda",
    "Rua das Flores, 12",
    "4050-262 Porto",
    "Portugal",
    "220 000 000",
    "500000000",
    "geral@reparacoes-silva.pt",
    "Substituição do ecrã e limpeza interna do portátil.",
    "Levantar a partir de sexta-feira.",
    DateTime.Now,
    1024,
    12.5);

printer.Disconnect();

return 0;

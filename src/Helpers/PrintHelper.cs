/*
 * Prints a short Solvano result slip on the receipt printer, with one variant for a completed
 * payment and one for a cancelled payment. Each method builds a markup tree under a doc root from
 * the SessionVariables amounts and hands it to the front's Print operation. If no receipt printer
 * is found, it logs a warning and prints nothing.
 */
using System;
using System.Xml.Linq;

namespace Resto.Front.Api.EvvaTor.Helpers
{
    internal class PrintHelper
    {
        public static void PrintSolvanoSuccess(SessionVariables sessionVariables)
        {
            // The same np element is added twice. Because LINQ to XML clones an element that
            // already has a parent, each position gets its own copy.
            var newLine = new XElement("np");
            var doc = new XElement("doc");
            // The printer is looked up on every call; a null result ends the method before any
            // markup is built or sent.
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter();
            if (printer == null)
            {
                PluginContext.Log.Warn("Printer not found");
                return;
            }
            doc.Add(newLine);
            doc.Add(new XElement("line", new XAttribute("symbols", "*")));
            doc.Add(newLine);
            doc.Add(new XElement("center", new XElement("f2", "SOLVANO: Success")));
            doc.Add(new XElement("left", "My text on the left side"));
            // The timestamp comes from the local clock at print time, not from the session values.
            doc.Add(new XElement("pair", new XAttribute("left", "Data/Ora: "), new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            doc.Add(new XElement("line", new XAttribute("symbols", "*")));
            // F2 rounds to two decimals using the current culture, so 12.5 prints as 12.50 or
            // 12,50 depending on the machine's settings.
            doc.Add(new XElement("pair", new XAttribute("left", "Totale:"), new XAttribute("right", sessionVariables.TotalAmount.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Pagato:"), new XAttribute("right", sessionVariables.Pagato.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Resto:"), new XAttribute("right", sessionVariables.Resto.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Erogato:"), new XAttribute("right", sessionVariables.Dispensed.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Non erogato:"), new XAttribute("right", sessionVariables.NotDispensed.ToString("F2"))));
            PluginContext.Operations.Print(printer, doc);
        }

        /// <summary>
        /// Unlike the success slip, this one has no Pagato line, and its date label reads
        /// differently.
        /// </summary>
        public static void PrintSolvanoCancel(SessionVariables sessionVariables)
        {
            var newLine = new XElement("np");
            var doc = new XElement("doc");
            var printer = PluginContext.Operations.TryGetReceiptChequePrinter();
            if (printer == null)
            {
                PluginContext.Log.Warn("Printer not found");
                return;
            }
            doc.Add(newLine);
            doc.Add(new XElement("line", new XAttribute("symbols", "*")));
            doc.Add(newLine);
            doc.Add(new XElement("center", new XElement("f2", "SOLVANO: Cancelled")));
            doc.Add(new XElement("left", "My text on the left side"));
            doc.Add(new XElement("pair", new XAttribute("left", "Current Date/Time: "), new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
            doc.Add(new XElement("line", new XAttribute("symbols", "*")));
            doc.Add(new XElement("pair", new XAttribute("left", "Totale:"), new XAttribute("right", sessionVariables.TotalAmount.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Resto:"), new XAttribute("right", sessionVariables.Resto.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Erogato:"), new XAttribute("right", sessionVariables.Dispensed.ToString("F2"))));
            doc.Add(new XElement("pair", new XAttribute("left", "Non erogato:"), new XAttribute("right", sessionVariables.NotDispensed.ToString("F2"))));

            PluginContext.Operations.Print(printer, doc);
        }
    }
}

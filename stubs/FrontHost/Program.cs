// Plays the till (Syrve Front) for running the plug-in here: runs with the plug-in's own config
// file, SyrveSevenRooms.dll.config (built as this program's config too, as Mono reads a plug-in's
// settings from the running program's config), sets the plug-in context to the stand-in till,
// constructs the plug-in, then turns typed commands into staff actions on the till, which notifies
// the plug-in as a real till does.
using System;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace FrontHost
{
    /// <summary>
    /// Reads commands from standard input until quit or the end of input, then disposes the
    /// plug-in.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
@"commands:
  open TABLE [TABLE...]                       open an order on tables
  product CHECK NAME PRICE [QTY [MODIFIER MODIFIER_PRICE]]
  service CHECK NAME COST
  move CHECK TABLE [TABLE...]                 move an order to other tables
  close CHECK | delete CHECK
  list                                        orders with checks, tables, sums, external data
  quit";

        private static int Main(string[] args)
        {
            // --data DIR is read only as the first two arguments; otherwise till-data under the
            // working directory is used.
            var dataDir = Path.GetFullPath(args.Length > 1 && args[0] == "--data" ? args[1] : "till-data");
            Directory.CreateDirectory(dataDir);
            var till = new Till(dataDir);
            PluginContext.Attach(till);
            var plugin = new SyrveSevenRooms.SevenRoomsPlugin();
            Console.WriteLine("Till ready, data in " + dataDir + ". Type a command (help for the list).");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    Run(till, words);
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    Console.WriteLine("? " + ex.Message);
                    Console.WriteLine(Usage);
                }
            }

            plugin.Dispose();
            Console.WriteLine("Plug-in unloaded.");
            return 0;
        }

        private static void Run(Till till, string[] w)
        {
            switch (w[0])
            {
                case "open":
                    Show(till, till.OpenOrder(w.Skip(1).Select(int.Parse).ToArray()));
                    break;
                case "product":
                    Show(till, till.AddProduct(Order(till, w[1]), w[2], decimal.Parse(w[3]),
                        w.Length > 4 ? decimal.Parse(w[4]) : 1, w.Length > 5 ? w[5] : null, w.Length > 6 ? decimal.Parse(w[6]) : 0));
                    break;
                case "service":
                    Show(till, till.AddService(Order(till, w[1]), w[2], decimal.Parse(w[3])));
                    break;
                case "move":
                    Show(till, till.MoveOrder(Order(till, w[1]), w.Skip(2).Select(int.Parse).ToArray()));
                    break;
                case "close":
                    Show(till, till.CloseOrder(Order(till, w[1])));
                    break;
                case "delete":
                    till.DeleteOrder(Order(till, w[1]));
                    Console.WriteLine("deleted check " + w[1]);
                    break;
                case "list":
                    foreach (var order in till.GetOrders(false, true))
                        Show(till, order);
                    break;
                default:
                    throw new ArgumentException("unknown command " + w[0]);
            }
        }

        private static IOrder Order(Till till, string check)
        {
            var number = int.Parse(check);
            return till.GetOrders(false, true).FirstOrDefault(o => o.Number == number)
                   ?? throw new ArgumentException("no open or closed order with check " + check);
        }

        private static void Show(Till till, IOrder o)
        {
            Console.WriteLine($"check {o.Number} {o.Status} tables={string.Join(",", o.Tables.Select(t => t.Number))} " +
                              $"items={o.Items.Count} sum={o.FullSum} result={o.ResultSum} " +
                              $"reservation={till.TryGetOrderExternalDataByKey(o, "SevenRoomsPlugin") ?? "-"}");
        }
    }
}

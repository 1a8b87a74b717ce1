// The start: `dotnet run --project example -- [scene image]` runs the app on the phone stand-in and
// turns typed lines into the phone's input.
using System;
using System.IO;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Reads commands line by line from standard input until input ends, "quit" arrives or the
    /// phone shows no page.
    /// </summary>
    static class Program
    {
        const string Help = @"commands:
  print                      what the page shows
  select LIST ITEM           select a list item (index or shown text)
  tap LIST [ITEM]            tap a list (on ITEM)
  click BUTTON               a button by x:Name, content or order
  slider N VALUE             set the Nth visible slider
  text TEXTBOX TEXT          set a text box (x:Name or order)
  check N on|off             set the Nth visible check box
  appbar TEXT                an app bar button or menu item
  shutter half|full|release  the camera's shutter key
  back                       the back key
  ok | cancel                answer the message box
  png FILE                   write the page's image
  quit";

        static void Main(string[] args)
        {
            // Set before Start, so the variable is in place when the app is created; a relative
            // path is made absolute first.
            if (args.Length > 0)
                Environment.SetEnvironmentVariable("CAMERAFX_SCENE", Path.GetFullPath(args[0]));
            var phone = new Phone();
            phone.Start();
            Console.WriteLine(Help);
            // Console.ReadLine would hold the console's lock and stall the app's output while waiting.
            var input = new StreamReader(Console.OpenStandardInput());
            string line;
            while (phone.Page != null && (line = input.ReadLine()) != null)
            {
                // At most three parts: the command, the first argument and the rest. "text name
                // hello world" therefore sets the box to "hello world".
                var w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                // Missing arguments are null; Tap then keeps the current selection and Text gets
                // "".
                string a1 = w.ElementAtOrDefault(1), a2 = w.ElementAtOrDefault(2);
                try
                {
                    switch (w[0])
                    {
                        case "print": Console.Write(phone.Print()); break;
                        case "select": phone.Select(a1, a2); break;
                        case "tap": phone.Tap(a1, a2); break;
                        // Everything after "click " is the key, so content with spaces works:
                        // "click Save photo" looks for "Save photo".
                        case "click": phone.Click(line.Trim().Substring(6)); break;
                        // Invariant culture parses "0.5" the same on any machine; a missing value
                        // throws and is printed below.
                        case "slider": phone.Slider(a1, double.Parse(a2, System.Globalization.CultureInfo.InvariantCulture)); break;
                        case "text": phone.Text(a1, a2 ?? ""); break;
                        case "check": phone.Check(a1, a2 == "on"); break;
                        case "appbar": phone.AppBar(line.Trim().Substring(7)); break;
                        case "shutter": phone.Shutter(a1); break;
                        case "back": phone.Back(); break;
                        case "ok": phone.Answer(true); break;
                        case "cancel": phone.Answer(false); break;
                        case "png": phone.SavePng(a1); break;
                        // Returns at once, skipping the settling round trip below.
                        case "quit": phone.Quit(); return;
                        default: Console.WriteLine(Help); break;
                    }
                    // An empty round trip lets what the command queued on the dispatcher run
                    // before the next line is read.
                    phone.Run(() => { });
                }
                catch (Exception e)
                {
                    // Errors are printed with "? " and reading goes on.
                    Console.WriteLine("? " + e.Message);
                }
            }
        }
    }
}

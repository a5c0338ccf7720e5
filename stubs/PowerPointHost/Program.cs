// Stand-in for PowerPoint as the host of the add-in: it does what PowerPoint does for an add-in and no
// more. It creates the Application (stubs/PowerPoint), creates ThisAddIn with it and starts it, then takes
// typed commands: `show N` opens a presentation of N slides and starts its show; `next`, `prev` and
// `end` act on the newest show; `quit` stops the add-in and exits. Each show's start, slide turns and
// end are printed, whoever caused them.
using System;
using Microsoft.Office.Interop.PowerPoint;
using MultipleMarkPowerPointAddIn;

namespace PowerPointHost
{
    static class Program
    {
        static void Main()
        {
            var application = new Application();
            application.SlideShowBegin += Wn => Console.WriteLine($"show {Wn.HWND} started: {Wn.Presentation.Slides.Count} slides, slide {Wn.View.CurrentShowPosition}");
            application.SlideShowNextSlide += Wn => Console.WriteLine($"show {Wn.HWND}: slide {Wn.View.CurrentShowPosition}");
            application.SlideShowEnd += Pres => Console.WriteLine($"show {Pres.SlideShowWindow.HWND} ended");

            var addIn = new ThisAddIn(application);
            addIn.Startup();
            Console.WriteLine("commands: show N, next, prev, end, quit");

            SlideShowWindow newest = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "show":
                        if (words.Length > 1 && int.TryParse(words[1], out int count) && count > 0)
                        {
                            newest = new Presentation(application, count).SlideShowSettings.Run();
                        }
                        else
                        {
                            Console.WriteLine("usage: show N (N > 0)");
                        }
                        break;
                    case "next":
                        newest?.View.Next();
                        break;
                    case "prev":
                        newest?.View.Previous();
                        break;
                    case "end":
                        newest?.View.Exit();
                        break;
                    case "quit":
                        addIn.Shutdown();
                        return;
                    case "":
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line);
                        break;
                }
            }
            addIn.Shutdown();
        }
    }
}

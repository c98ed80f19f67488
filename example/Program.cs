using System;
using System.IO;

namespace Example
{
  // Plays the caller of both libraries:
  //   Example.exe eet CONFIG_FILE DATA_FILE
  //   Example.exe eez TIMEOUT INPUT_FILE
  class Program
  {
    static int Main(string[] args)
    {
      if (args.Length == 3 && args[0] == "eet")
        Console.WriteLine(EET.EET.EETWeb(File.ReadAllText(args[1]), File.ReadAllText(args[2])));
      else if (args.Length == 3 && args[0] == "eez")
        Console.WriteLine(App.EezWebService.EezService.Query(int.Parse(args[1]), File.ReadAllText(args[2])));
      else
      {
        Console.Error.WriteLine("usage: Example.exe eet CONFIG_FILE DATA_FILE | eez TIMEOUT INPUT_FILE");
        return 1;
      }
      return 0;
    }
  }
}

// Example host: programs a TI-Text firmware through the Loader and prints its messages.
// dotnet run --project example -- PORT FIRMWARE
using System;
using TALNOVIO;

Loader loader = new Loader();
loader.OnLogEvent += message => Console.WriteLine("[" + message.Error + "] " + message.Message);
int result = loader.Download(args[0], args[1]);
Console.WriteLine("Result: " + result);
return result;
